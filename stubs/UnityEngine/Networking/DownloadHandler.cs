// Stand-in for Unity's DownloadHandler: the body a request received.
using System.Text;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        byte[] received;

        // Filled on the main thread when the request completes.
        internal void Receive(byte[] body) => received = body;

        public byte[] data => received;

        public string text => received == null ? null : Encoding.UTF8.GetString(received);
    }
}
