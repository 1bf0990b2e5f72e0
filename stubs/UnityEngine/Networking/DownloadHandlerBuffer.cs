// Stand-in for Unity's DownloadHandlerBuffer: keeps the whole response body in memory.
namespace UnityEngine.Networking
{
    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }
}
