// Stand-in for Unity's WWW: a GET sent when constructed, through the UnityWebRequest stand-in.
using UnityEngine.Networking;

namespace UnityEngine
{
    public class WWW : CustomYieldInstruction, System.IDisposable
    {
        readonly UnityWebRequest request;

        public WWW(string url)
        {
            request = UnityWebRequest.Get(url);
            request.SendWebRequest();
        }

        public bool isDone => request.isDone;
        public override bool keepWaiting => !isDone;

        // Null until the request has failed, as in Unity.
        public string error => isDone && request.result != UnityWebRequest.Result.Success ? request.error : null;

        public byte[] bytes => isDone ? request.downloadHandler.data ?? new byte[0] : new byte[0];

        public void Dispose() => request.Dispose();
    }
}
