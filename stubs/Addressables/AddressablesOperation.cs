// Stands in for the operation behind Unity Addressables' handles.
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
namespace UnityEngine.ResourceManagement.AsyncOperations {
    /// <summary>
    /// Advances only when its state is read, which callers do every frame, so results are
    /// applied on the thread that polls them.
    /// </summary>
    internal class AddressablesOperation {
        protected static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        AsyncOperationStatus _status;
        bool _autoRelease;
        public object Result { get; private set; }
        public Exception Error { get; private set; }
        public bool Released { get; set; }
        public AsyncOperationStatus Status {
            get {
                if (_status == AsyncOperationStatus.None) Poll();
                return _status;
            }
        }
        public bool IsDone => Status != AsyncOperationStatus.None;
        public float PercentComplete => Status == AsyncOperationStatus.Succeeded ? 1f : Progress;
        protected virtual float Progress => 0f;
        protected virtual void Poll() { }
        internal static AddressablesOperation Completed(object result, Exception error) {
            var operation = new AddressablesOperation();
            if (error != null) operation.Fail(error); else operation.Succeed(result);
            return operation;
        }
        /// <summary>
        /// An auto-released handle stops being valid as soon as the operation finishes.
        /// </summary>
        internal AddressablesOperation ReleaseWhenDone(bool autoRelease) {
            _autoRelease = autoRelease;
            if (_status != AsyncOperationStatus.None) Released = autoRelease;
            return this;
        }
        protected void Succeed(object result) {
            Result = result;
            _status = AsyncOperationStatus.Succeeded;
            if (_autoRelease) Released = true;
        }
        protected void Fail(Exception error) {
            Error = error;
            _status = AsyncOperationStatus.Failed;
            if (_autoRelease) Released = true;
        }
        /// <summary>
        /// Fetches a URL off the polling thread, adding each chunk's length to a shared count so
        /// progress can be read while it runs.
        /// </summary>
        protected static async Task<byte[]> FetchAsync(string url, Action<long> received) {
            using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false)) {
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException("Unable to load " + url + ": HTTP " + (int)response.StatusCode + " " + response.ReasonPhrase);
                using (var body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var buffer = new MemoryStream()) {
                    var chunk = new byte[16384];
                    int read;
                    while ((read = await body.ReadAsync(chunk, 0, chunk.Length).ConfigureAwait(false)) > 0) {
                        buffer.Write(chunk, 0, read);
                        received?.Invoke(read);
                    }
                    return buffer.ToArray();
                }
            }
        }
        protected static Exception Unwrap(Task task) {
            var error = task.Exception?.InnerException ?? task.Exception;
            return error ?? new OperationCanceledException("The request was cancelled.");
        }
    }
}
