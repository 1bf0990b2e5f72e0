// Stand-in for Unity's UploadHandlerRaw: sends a byte array as the request body.
namespace UnityEngine.Networking
{
    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) : base(data) { }
    }
}
