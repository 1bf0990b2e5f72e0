namespace Zalritor.Net
{
    /// <summary>
    /// Why a connection failed or was lost, as handed to OnConnectFailed / OnConnectionFail.
    /// </summary>
    public enum DisconnectCause
    {
    }
}
