// Stands in for Unity Addressables' loading of a scene from a downloaded bundle.
using System;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;
namespace UnityEngine.AddressableAssets {
    /// <summary>
    /// The engine loads a streamed scene only once its bundle has been downloaded; before that
    /// the load fails at once.
    /// </summary>
    internal sealed class SceneLoadOperation : AddressablesOperation {
        readonly AsyncOperation _load;
        public SceneLoadOperation(string sceneName, LoadSceneMode mode) {
            _load = SceneManager.LoadSceneAsync(sceneName, mode);
            if (_load == null) Fail(new InvalidOperationException("Scene '" + sceneName + "' cannot be loaded: its bundle has not been downloaded."));
        }
        protected override float Progress => _load != null ? _load.progress : 0f;
        protected override void Poll() {
            if (_load != null && _load.isDone) Succeed(new SceneInstance());
        }
    }
}
