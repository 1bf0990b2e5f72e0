// Stand-in for Unity's SceneManager: loads the scenes the host registered, by name or build index, and raises the scene events.
using System;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static int sceneCount => Scenes.LoadedScenes().Count;
        public static int loadedSceneCount => sceneCount;
        public static int sceneCountInBuildSettings => Scenes.BuildCount;

        public static Scene GetActiveScene() => new Scene(Scenes.ActiveHandle);
        public static bool SetActiveScene(Scene scene) => Scenes.SetActive(scene);
        public static Scene GetSceneAt(int index) => Scenes.LoadedScenes()[index];
        public static Scene GetSceneByName(string name) => Scenes.GetByName(name);
        /// <summary>
        /// The path is looked up as a scene name in this stub, unlike Unity, which matches it
        /// against each scene's asset path.
        /// </summary>
        public static Scene GetSceneByPath(string scenePath) => Scenes.GetByName(scenePath);
        public static Scene GetSceneByBuildIndex(int buildIndex) => Scenes.GetByBuildIndex(buildIndex);

        public static void LoadScene(string sceneName) => Scenes.QueueLoad(sceneName, LoadSceneMode.Single, false);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Scenes.QueueLoad(sceneName, mode, false);
        public static void LoadScene(int sceneBuildIndex) => Scenes.QueueLoad(sceneBuildIndex, LoadSceneMode.Single, false);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => Scenes.QueueLoad(sceneBuildIndex, mode, false);

        public static AsyncOperation LoadSceneAsync(string sceneName) => Scenes.QueueLoad(sceneName, LoadSceneMode.Single, true);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => Scenes.QueueLoad(sceneName, mode, true);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => Scenes.QueueLoad(sceneBuildIndex, LoadSceneMode.Single, true);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) => Scenes.QueueLoad(sceneBuildIndex, mode, true);

        public static AsyncOperation UnloadSceneAsync(Scene scene) => Scenes.QueueUnload(scene);
        public static AsyncOperation UnloadSceneAsync(string sceneName) => Scenes.QueueUnload(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) => Scenes.QueueUnload(GetSceneByBuildIndex(sceneBuildIndex));

        public static void MoveGameObjectToScene(GameObject go, Scene scene) => Scenes.MoveToScene(go, scene);

        internal static void RaiseSceneLoaded(Scene scene, LoadSceneMode mode) => Raise(() => sceneLoaded?.Invoke(scene, mode));
        internal static void RaiseSceneUnloaded(Scene scene) => Raise(() => sceneUnloaded?.Invoke(scene));
        internal static void RaiseActiveSceneChanged(Scene from, Scene to) => Raise(() => activeSceneChanged?.Invoke(from, to));

        static void Raise(Action a)
        {
            try { a(); }
            catch (Exception ex) { Debug.LogException(ex); }
        }

        internal static void ResetEvents()
        {
            sceneLoaded = null;
            sceneUnloaded = null;
            activeSceneChanged = null;
        }
    }
}
