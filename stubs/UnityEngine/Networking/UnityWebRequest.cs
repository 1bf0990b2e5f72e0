// Stand-in for Unity's UnityWebRequest: real HTTP through HttpClient, sent off the main thread and finished on it.
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        UnityWebRequestAsyncOperation operation;
        bool disposed;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }

        // Seconds before the request is given up; 0 waits for ever.
        public int timeout { get; set; }

        public long responseCode { get; private set; }
        public string error { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public bool isDone => operation != null && operation.isDone;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            var upload = new UploadHandlerRaw(formData.data) { contentType = formData.headers["Content-Type"] };
            return new UnityWebRequest(uri, "POST") { downloadHandler = new DownloadHandlerBuffer(), uploadHandler = upload };
        }

        // Form-style escaping: spaces become '+', other reserved bytes %XX.
        public static string EscapeURL(string s) => WebUtility.UrlEncode(s);

        // Starts the request on a worker thread; the result is applied on the thread that sent it (the main
        // thread, through its SynchronizationContext), so isDone flips while the frame loop runs.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; create a new one.");
            if (disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            operation = new UnityWebRequestAsyncOperation();
            var main = SynchronizationContext.Current;
            var body = uploadHandler?.data;
            var contentType = uploadHandler?.contentType;
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            var sending = Task.Run(() => Send(url, method, body, contentType, cancel.Token));
            sending.ContinueWith(t =>
            {
                // With no SynchronizationContext, the result is applied on a thread-pool thread,
                // so isDone, result and the download handler change on that thread. Unity always
                // updates them on the main thread.
                if (main != null) main.Post(_ => Complete(t), null);
                else Complete(t);
            }, TaskScheduler.Default);
            return operation;
        }

        static async Task<(long code, string status, byte[] body)> Send(string url, string method, byte[] body, string contentType, CancellationToken token)
        {
            using (var message = new HttpRequestMessage(new HttpMethod(method), url))
            {
                if (body != null)
                {
                    message.Content = new ByteArrayContent(body);
                    if (contentType != null) message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
                }
                using (var response = await client.SendAsync(message, token).ConfigureAwait(false))
                {
                    var bytes = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                    var status = "HTTP/" + response.Version.ToString(2) + " " + (int)response.StatusCode + " " + response.ReasonPhrase;
                    return ((long)response.StatusCode, status, bytes);
                }
            }
        }

        void Complete(Task<(long code, string status, byte[] body)> sent)
        {
            if (sent.Status == TaskStatus.RanToCompletion)
            {
                var (code, status, body) = sent.Result;
                responseCode = code;
                downloadHandler?.Receive(body);
                // Unity counts only 4xx and 5xx as protocol errors; the body is kept either way.
                if (code >= 400) { result = Result.ProtocolError; error = status; }
                else result = Result.Success;
            }
            else
            {
                result = Result.ConnectionError;
                error = Describe(sent.Exception?.GetBaseException());
            }
            operation.Finish();
        }

        string Describe(Exception e)
        {
            if (disposed) return "Request aborted";
            if (e == null || e is OperationCanceledException) return timeout > 0 ? "Request timeout" : "Request aborted";
            if (e is UriFormatException || e is InvalidOperationException || e is NotSupportedException) return "Malformed URL";
            var socket = e as SocketException ?? e.InnerException as SocketException;
            if (socket?.SocketErrorCode == SocketError.HostNotFound || socket?.SocketErrorCode == SocketError.NoData) return "Cannot resolve destination host";
            if (e is HttpRequestException) return "Cannot connect to destination host";
            return e.Message;
        }

        // A request still running is aborted.
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            cancel.Cancel();
        }
    }
}
