// Stand-in for Unity's scene loading: scenes built by registered builders, loaded at the start of the next frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    static class Scenes
    {
        internal sealed class Data
        {
            public int Handle;
            public string Name, Path;
            public int BuildIndex;
            public bool Loaded;
        }

        sealed class Definition
        {
            public string Name, Path;
            public Action Build;
            public bool Loadable = true;
        }

        sealed class Pending
        {
            public Definition Definition;
            public LoadSceneMode Mode;
            public AsyncOperation Operation;
            public int UnloadHandle;
        }

        static readonly List<Definition> builds = new List<Definition>();
        static readonly Dictionary<int, Data> scenes = new Dictionary<int, Data>();
        static readonly List<int> loaded = new List<int>();
        static readonly List<Pending> pending = new List<Pending>();
        static int nextHandle, activeHandle, loadingHandle, dontDestroyHandle, prefabHandle, prefabDepth, bootHandle;
        static bool bootLoadChecked;

        static Scenes() => Reset();

        internal static bool AnyBuilds => builds.Count > 0;
        internal static bool LoadedFromBuild { get; private set; }

        internal static void Reset()
        {
            builds.Clear();
            scenes.Clear();
            loaded.Clear();
            pending.Clear();
            prefabDepth = 0;
            loadingHandle = 0;
            bootLoadChecked = false;
            LoadedFromBuild = false;
            var untitled = Create("", "", -1);
            bootHandle = untitled.Handle;
            activeHandle = untitled.Handle;
            untitled.Loaded = true;
            loaded.Add(untitled.Handle);
            var ddol = Create("DontDestroyOnLoad", "", -1);
            ddol.Loaded = true;
            dontDestroyHandle = ddol.Handle;
            prefabHandle = ++nextHandle;
        }

        static Data Create(string name, string path, int buildIndex)
        {
            var d = new Data { Handle = ++nextHandle, Name = name, BuildIndex = buildIndex, Path = path };
            scenes[d.Handle] = d;
            return d;
        }

        internal static Data Get(int handle) => scenes.TryGetValue(handle, out var d) ? d : null;

        internal static int HandleForNewObject() => prefabDepth > 0 ? prefabHandle : loadingHandle != 0 ? loadingHandle : activeHandle;
        internal static bool IsPrefabHandle(int handle) => handle == prefabHandle;
        internal static int ActiveHandle => activeHandle;

        internal static void MoveToDontDestroyOnLoad(GameObject root)
        {
            if (!IsPrefabHandle(root.sceneHandle)) root.sceneHandle = dontDestroyHandle;
        }

        /// <summary>Objects created inside <paramref name="build"/> are prefabs: outside every scene, no script runs on them.</summary>
        internal static T BuildPrefab<T>(Func<T> build)
        {
            prefabDepth++;
            try { return build(); }
            finally { prefabDepth--; }
        }

        // ---- build settings ----

        /// <summary>A scene by name, or by its asset path ("Assets/.../Name.unity", the name being the file's).</summary>
        internal static void Register(string nameOrPath, Action build)
        {
            var isPath = nameOrPath.EndsWith(".unity", StringComparison.Ordinal);
            var name = isPath ? System.IO.Path.GetFileNameWithoutExtension(nameOrPath) : nameOrPath;
            var existing = builds.FirstOrDefault(d => d.Name == name);
            if (existing == null) builds.Add(existing = new Definition { Name = name });
            existing.Build = build;
            // A bare name gets an invented path under Assets/Scenes. In Unity, a scene's path is
            // where its asset actually lies.
            existing.Path = isPath ? nameOrPath : "Assets/Scenes/" + name + ".unity";
        }

        internal static void SetLoadable(string name, bool loadable)
        {
            var d = FindDefinition(name);
            if (d != null) d.Loadable = loadable;
        }

        static Definition FindDefinition(string nameOrPath)
        {
            if (string.IsNullOrEmpty(nameOrPath)) return null;
            return builds.FirstOrDefault(d => d.Name == nameOrPath || d.Path == nameOrPath)
                ?? builds.FirstOrDefault(d => string.Equals(d.Name, nameOrPath, StringComparison.OrdinalIgnoreCase));
        }

        static Definition FindDefinition(int index) => index >= 0 && index < builds.Count ? builds[index] : null;

        internal static int BuildCount => builds.Count;
        internal static int BuildIndexOf(string nameOrPath) { var d = FindDefinition(nameOrPath); return d == null ? -1 : builds.IndexOf(d); }
        internal static bool CanLoad(string name) => FindDefinition(name)?.Loadable ?? false;
        internal static bool CanLoad(int index) => FindDefinition(index)?.Loadable ?? false;

        // ---- loaded scenes ----

        internal static List<Scene> LoadedScenes() => loaded.Select(h => new Scene(h)).ToList();

        internal static Scene GetByName(string name)
            => new Scene(loaded.FirstOrDefault(h => scenes[h].Name == name || scenes[h].Path == name));

        internal static Scene GetByBuildIndex(int index) => new Scene(loaded.FirstOrDefault(h => scenes[h].BuildIndex == index));

        internal static bool SetActive(Scene scene)
        {
            if (!loaded.Contains(scene.handle)) return false;
            var old = new Scene(activeHandle);
            activeHandle = scene.handle;
            if (old != scene) SceneManager.RaiseActiveSceneChanged(old, scene);
            return true;
        }

        internal static void MoveToScene(GameObject go, Scene scene)
        {
            if (go.transform.parentRef == null && loaded.Contains(scene.handle)) go.sceneHandle = scene.handle;
        }

        // ---- loading ----

        internal static AsyncOperation QueueLoad(string name, LoadSceneMode mode, bool async) => QueueLoad(FindDefinition(name), name, mode, async);
        internal static AsyncOperation QueueLoad(int index, LoadSceneMode mode, bool async) => QueueLoad(FindDefinition(index), "#" + index, mode, async);

        /// <summary>
        /// The async flag is not used here. Synchronous and asynchronous loads are queued the same
        /// way, and each scene is built whole within one ProcessPending call. Unity loads an async
        /// scene in the background over frames.
        /// </summary>
        static AsyncOperation QueueLoad(Definition d, string label, LoadSceneMode mode, bool async)
        {
            if (d == null || !d.Loadable)
            {
                Debug.LogError("Scene '" + label + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            var op = new AsyncOperation();
            pending.Add(new Pending { Definition = d, Mode = mode, Operation = op });
            return op;
        }

        internal static AsyncOperation QueueUnload(Scene scene)
        {
            if (!loaded.Contains(scene.handle)) return null;
            if (loaded.Count(h => h != dontDestroyHandle) <= 1 && scene.handle != dontDestroyHandle)
            {
                Debug.LogWarning("Unloading the last loaded scene " + scene.name + ", is not supported.");
                return null;
            }
            var op = new AsyncOperation();
            pending.Add(new Pending { UnloadHandle = scene.handle, Operation = op });
            return op;
        }

        /// <summary>Loads the first scene of the build at the first frame (as the player does), then whatever was asked since the last frame.</summary>
        internal static void ProcessPending()
        {
            if (!bootLoadChecked)
            {
                bootLoadChecked = true;
                if (pending.Count == 0 && builds.Count > 0) QueueLoad(0, LoadSceneMode.Single, false);
            }
            while (pending.Count > 0)
            {
                var p = pending[0];
                if (p.UnloadHandle == 0 && !p.Operation.allowSceneActivation)
                {
                    p.Operation.progress = 0.9f;
                    return;
                }
                pending.RemoveAt(0);
                if (p.UnloadHandle != 0) Unload(p.UnloadHandle);
                else Load(p.Definition, p.Mode);
                p.Operation.Finish();
            }
        }

        static void Load(Definition d, LoadSceneMode mode)
        {
            var old = new Scene(activeHandle);
            var data = Create(d.Name, d.Path, builds.IndexOf(d));
            if (mode == LoadSceneMode.Single)
            {
                // What boot code made before the first scene belongs to that scene, as in the player.
                foreach (var root in Objects.Roots(bootHandle)) root.sceneHandle = data.Handle;
                foreach (var h in loaded.ToArray())
                    if (h != dontDestroyHandle) Unload(h);
            }
            loaded.Add(data.Handle);
            if (mode == LoadSceneMode.Single) activeHandle = data.Handle;
            var outer = loadingHandle;
            loadingHandle = data.Handle;
            Lifecycle.BeginDefer();
            try { d.Build?.Invoke(); }
            catch (Exception ex) { Debug.LogException(ex); }
            finally
            {
                loadingHandle = outer;
                Lifecycle.EndDefer(new[] { data.Handle }.Concat(loaded).Append(dontDestroyHandle).Distinct().SelectMany(Objects.Roots));
            }
            data.Loaded = true;
            LoadedFromBuild = true;
            var scene = new Scene(data.Handle);
            if (mode == LoadSceneMode.Single)
            {
                Time.LevelLoaded();
                SceneManager.RaiseActiveSceneChanged(old, scene);
            }
            SceneManager.RaiseSceneLoaded(scene, mode);
        }

        static void Unload(int handle)
        {
            Objects.DestroyScene(handle);
            var scene = new Scene(handle);
            loaded.Remove(handle);
            if (scenes.TryGetValue(handle, out var data)) data.Loaded = false;
            SceneManager.RaiseSceneUnloaded(scene);
            scenes.Remove(handle);
            if (activeHandle == handle) activeHandle = loaded.FirstOrDefault(h => h != dontDestroyHandle);
        }

        /// <summary>Destroys every loaded scene's objects (application quit).</summary>
        internal static void DestroyAll()
        {
            foreach (var h in loaded.ToArray()) Objects.DestroyScene(h);
            Objects.DestroyScene(dontDestroyHandle);
        }
    }
}
