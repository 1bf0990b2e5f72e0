// Stands in for Unity Addressables' AsyncOperationHandle<TObject>.
using System;
namespace UnityEngine.ResourceManagement.AsyncOperations {
    public readonly struct AsyncOperationHandle<TObject> {
        readonly AsyncOperationHandle _handle;
        internal AsyncOperationHandle(AddressablesOperation operation) { _handle = new AsyncOperationHandle(operation); }
        public bool IsValid() => _handle.IsValid();
        public bool IsDone => _handle.IsDone;
        public AsyncOperationStatus Status => _handle.Status;
        public float PercentComplete => _handle.PercentComplete;
        public Exception OperationException => _handle.OperationException;
        /// <summary>
        /// The operation's result once it has succeeded; default before that.
        /// </summary>
        public TObject Result => _handle.Status == AsyncOperationStatus.Succeeded ? (TObject)_handle.Operation.Result : default;
        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> handle) => handle._handle;
    }
}
