// Stand-in for Unity's ResourceRequest: the operation Resources.LoadAsync returns, with the loaded asset.
namespace UnityEngine
{
    public class ResourceRequest : AsyncOperation
    {
        readonly Object loaded;

        internal ResourceRequest(Object asset) { loaded = asset; }

        public Object asset => loaded;
    }
}
