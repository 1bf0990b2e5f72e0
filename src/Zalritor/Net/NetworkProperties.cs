using System.Collections;

namespace Zalritor.Net
{
    /// <summary>
    /// Custom properties of a room or a player: keys to plain values, shared through the room server.
    /// </summary>
    public class NetworkProperties : Hashtable
    {
    }
}
