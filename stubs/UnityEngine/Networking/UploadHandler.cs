// Stand-in for Unity's UploadHandler: the body a request sends and its content type.
namespace UnityEngine.Networking
{
    public class UploadHandler
    {
        internal UploadHandler(byte[] data) { this.data = data; }

        public byte[] data { get; }
        public string contentType { get; set; }
    }
}
