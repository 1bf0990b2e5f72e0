// Stands in for Unity Addressables' AsyncOperationHandle.
using System;
namespace UnityEngine.ResourceManagement.AsyncOperations {
    /// <summary>
    /// A view of one operation. It stops being valid once the operation is released.
    /// </summary>
    public readonly struct AsyncOperationHandle {
        internal readonly AddressablesOperation Operation;
        internal AsyncOperationHandle(AddressablesOperation operation) { Operation = operation; }
        public bool IsValid() => Operation != null && !Operation.Released;
        public bool IsDone => Live.IsDone;
        public AsyncOperationStatus Status => Live.Status;
        public float PercentComplete => Live.PercentComplete;
        public Exception OperationException => Live.Error;
        AddressablesOperation Live {
            get {
                if (!IsValid()) throw new InvalidOperationException("Attempting to use an invalid operation handle");
                return Operation;
            }
        }
    }
}
