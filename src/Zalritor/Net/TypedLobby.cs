namespace Zalritor.Net
{
    /// <summary>
    /// The lobby a room is listed in. There is one, the default.
    /// </summary>
    public class TypedLobby
    {
        public static readonly TypedLobby Default = new TypedLobby();
    }
}
