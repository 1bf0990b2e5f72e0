// Stands in for Unity Addressables' AsyncOperationStatus.
namespace UnityEngine.ResourceManagement.AsyncOperations {
    public enum AsyncOperationStatus {
        None = 0, Succeeded = 1, Failed = 2,
    }
}
