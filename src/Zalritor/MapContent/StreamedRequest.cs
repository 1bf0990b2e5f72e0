using UnityEngine.ResourceManagement.AsyncOperations;
namespace Zalritor.MapContent {
    /// <summary>
    /// A streamed download or scene load, polled every frame. Its outcome is kept once it is
    /// done, so it stays readable after the catalog releases the request. Handle is what the
    /// catalog gets back in ReleaseDownload, IsHandleLive and Release; a request refused before it
    /// started has none.
    /// </summary>
    public sealed class StreamedRequest {
        readonly AsyncOperationHandle _operation;
        bool _done;
        bool _succeeded;
        float _progress;
        string _error;
        public object Handle { get; }
        internal StreamedRequest(AsyncOperationHandle operation, object handle) {
            _operation = operation;
            Handle = handle;
        }
        internal StreamedRequest(string refusal) {
            _done = true;
            _error = refusal;
        }
        public bool IsDone { get { Refresh(); return _done; } }
        public float Progress { get { Refresh(); return _progress; } }
        public bool Succeeded { get { Refresh(); return _succeeded; } }
        /// <summary>
        /// Null unless the request has failed.
        /// </summary>
        public string Error { get { Refresh(); return _error; } }
        void Refresh() {
            if (_done) return;
            // Released before it finished: it can no longer succeed.
            if (!_operation.IsValid()) {
                _done = true;
                _error = "request-released";
                return;
            }
            _progress = _operation.PercentComplete;
            if (!_operation.IsDone) return;
            _done = true;
            _succeeded = _operation.Status == AsyncOperationStatus.Succeeded;
            if (!_succeeded) _error = _operation.OperationException != null ? _operation.OperationException.Message : "download-failed";
        }
    }
}
