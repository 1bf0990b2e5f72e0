namespace Zalritor.Net
{
    /// <summary>
    /// Who runs an RPC. The buffered forms are sent as their plain forms; ViewId sends the RPC to the
    /// master client, which rules on it and tells the others.
    /// </summary>
    public enum RpcTarget
    {
        All,
        Others,
        MasterClient,
        AllBuffered,
        OthersBuffered,
        AllViaServer,
        AllBufferedViaServer,
        ViewId
    }
}
