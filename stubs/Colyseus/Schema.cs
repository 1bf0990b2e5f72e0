// Stands in for the Colyseus client's schema base: the type a room's synchronized state derives from.
namespace Colyseus.Schema
{
    /// <summary>
    /// Base of a room's state type. The stand-in rooms synchronize no state; messages carry everything.
    /// </summary>
    public abstract class Schema
    {
    }
}
