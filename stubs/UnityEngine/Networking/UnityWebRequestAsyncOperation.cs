// Stand-in for Unity's UnityWebRequestAsyncOperation: what SendWebRequest returns; done once the request's result is in.
namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation() { }
    }
}
