namespace Zalritor.Net
{
    /// <summary>
    /// The detailed connection state: a client that exists but has not connected, or one that is connected.
    /// </summary>
    public enum ClientState
    {
        PeerCreated,
        Joined
    }
}
