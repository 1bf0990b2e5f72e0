// Stands in for Unity Addressables' SceneInstance.
namespace UnityEngine.ResourceManagement.ResourceProviders {
    /// <summary>
    /// The result of a streamed scene load; the loaded scene is the engine's active scene.
    /// </summary>
    public struct SceneInstance {
    }
}
