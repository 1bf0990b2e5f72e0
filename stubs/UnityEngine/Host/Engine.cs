// Stand-in for the Unity player itself: the host API that boots the engine, registers scenes and assets, and runs the frame loop.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    public static class Engine
    {
        static MainThreadContext context;
        static bool afterSceneLoadRan, quitDone;

        internal static bool OnMainThread => context == null || context.IsMainThread;

        /// <summary>Resets all engine state, installs the main-thread context on the calling thread and runs the
        /// [RuntimeInitializeOnLoadMethod]s up to BeforeSceneLoad. The first registered scene loads at the first frame.</summary>
        public static void Boot(string persistentDataPath = null, string streamingAssetsPath = null)
        {
            Objects.Reset();
            Lifecycle.Reset();
            Coroutines.Reset();
            Invokes.Reset();
            Scenes.Reset();
            SceneManager.ResetEvents();
            Time.Reset();
            Application.Reset();
            Resources.Reset();
            Application.persistentPath = persistentDataPath;
            Application.streamingPath = streamingAssetsPath;
            PlayerPrefs.Reset();
            afterSceneLoadRan = false;
            quitDone = false;
            // One context for the process, so schedulers taken from it before a reset still reach the frame loop.
            if (context == null) context = new MainThreadContext();
            context.Rebind();
            SynchronizationContext.SetSynchronizationContext(context);
            RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration);
            RunInitializers(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunInitializers(RuntimeInitializeLoadType.BeforeSplashScreen);
            RunInitializers(RuntimeInitializeLoadType.BeforeSceneLoad);
        }

        /// <summary>Adds a scene to the build (build index = registration order), by name or by asset path
        /// ("Assets/.../Name.unity"). <paramref name="build"/> creates the scene's objects and wires their fields; as with a
        /// scene file, their scripts get Awake and OnEnable once the build returns, and Start before their first Update.</summary>
        public static void RegisterScene(string name, Action build) => Scenes.Register(name, build);

        /// <summary>A registered scene that cannot load yet (a streamed map whose content is not downloaded).</summary>
        public static void SetSceneLoadable(string name, bool loadable) => Scenes.SetLoadable(name, loadable);

        /// <summary>Makes <paramref name="asset"/> what Resources.Load(path) returns.</summary>
        public static void RegisterResource(string path, Object asset) => Resources.Register(path, asset);

        /// <summary>Builds a prefab: objects created inside stay outside every scene and run no script until instantiated.</summary>
        public static GameObject BuildPrefab(Func<GameObject> build) => Scenes.BuildPrefab(build);

        public static bool QuitRequested => Application.quitRequested;

        /// <summary>The player window gains or loses focus: Application.isFocused and OnApplicationFocus on every script.</summary>
        public static void SetFocus(bool hasFocus)
        {
            if (Application.isFocused == hasFocus) return;
            Application.isFocused = hasFocus;
            Lifecycle.Broadcast("OnApplicationFocus", hasFocus);
        }

        /// <summary>Runs <paramref name="frames"/> frames of <paramref name="deltaTime"/> seconds each.</summary>
        public static void Step(int frames = 1, float deltaTime = 1f / 60f)
        {
            for (var i = 0; i < frames && !quitDone; i++) Frame(deltaTime);
        }

        /// <summary>Steps frames until <paramref name="condition"/> holds (true) or <paramref name="maxFrames"/> ran (false);
        /// between frames the thread yields briefly so that real I/O can progress.</summary>
        public static bool StepUntil(Func<bool> condition, int maxFrames = 3000, float deltaTime = 1f / 60f)
        {
            for (var i = 0; i < maxFrames; i++)
            {
                if (condition()) return true;
                if (quitDone) return false;
                Frame(deltaTime);
                Thread.Sleep(1);
            }
            return condition();
        }

        /// <summary>The real-time frame loop, until Application.Quit.</summary>
        public static void Run(float targetFrameRate = 60f)
        {
            var clock = Stopwatch.StartNew();
            var last = clock.Elapsed.TotalSeconds;
            while (!quitDone)
            {
                var rate = Application.targetFrameRate > 0 ? Application.targetFrameRate : targetFrameRate;
                var frameLength = rate > 0f ? 1.0 / rate : 0.0;
                var now = clock.Elapsed.TotalSeconds;
                var wait = last + frameLength - now;
                if (wait > 0.0005) { Thread.Sleep(TimeSpan.FromSeconds(wait)); now = clock.Elapsed.TotalSeconds; }
                var dt = (float)Math.Min(now - last, Time.maximumDeltaTime);
                last = now;
                Frame(dt);
            }
        }

        static void Frame(float dt)
        {
            if (context == null) Boot();
            Time.BeginFrame(dt);
            context.Pump();
            Scenes.ProcessPending();
            if (!afterSceneLoadRan && (Scenes.LoadedFromBuild || !Scenes.AnyBuilds))
            {
                afterSceneLoadRan = true;
                RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad);
            }
            Lifecycle.ProcessStarts();
            Time.LimitFixedBacklog(1000);
            while (Time.BeginFixedStep())
            {
                try
                {
                    Lifecycle.CallAll(Lifecycle.Message.FixedUpdate);
                    Coroutines.ResumeAfterFixedUpdate();
                }
                finally { Time.EndFixedStep(); }
            }
            Lifecycle.CallAll(Lifecycle.Message.Update);
            Invokes.Process();
            Coroutines.ResumeAfterUpdate();
            Lifecycle.CallAll(Lifecycle.Message.LateUpdate);
            Coroutines.ResumeEndOfFrame();
            Objects.ProcessDestroyQueue();
            if (Application.quitRequested && !quitDone) Quit();
        }

        static void Quit()
        {
            quitDone = true;
            Lifecycle.Broadcast("OnApplicationQuit", null);
            Application.RaiseQuitting();
            Scenes.DestroyAll();
            PlayerPrefs.Save();
        }

        // ---- [RuntimeInitializeOnLoadMethod] ----

        static void RunInitializers(RuntimeInitializeLoadType when)
        {
            foreach (var m in InitializerMethods())
            {
                var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                if (attr.loadType != when) continue;
                try { m.Invoke(null, null); }
                catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
            }
        }

        static List<MethodInfo> initializers;
        static int scannedAssemblies;

        static List<MethodInfo> InitializerMethods()
        {
            var loadedCount = AppDomain.CurrentDomain.GetAssemblies().Length;
            if (initializers != null && loadedCount == scannedAssemblies) return initializers;
            var engine = typeof(Object).Assembly;
            var found = new List<MethodInfo>();
            foreach (var asm in GameAssemblies(engine))
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false) && m.GetParameters().Length == 0 && !m.ContainsGenericParameters)
                            found.Add(m);
            }
            scannedAssemblies = AppDomain.CurrentDomain.GetAssemblies().Length;
            return initializers = found;
        }

        /// <summary>The loaded assemblies that reference the engine, with the ones they reference (loaded now if need be).</summary>
        static IEnumerable<Assembly> GameAssemblies(Assembly engine)
        {
            var seen = new HashSet<string>();
            var queue = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            var result = new List<Assembly>();
            while (queue.Count > 0)
            {
                var asm = queue.Dequeue();
                if (asm.IsDynamic || !seen.Add(asm.FullName)) continue;
                var refs = asm.GetReferencedAssemblies();
                if (refs.Any(r => r.Name == engine.GetName().Name)) result.Add(asm);
                foreach (var r in refs)
                {
                    if (seen.Contains(r.FullName) || r.Name.StartsWith("System") || r.Name.StartsWith("Microsoft") || r.Name == "netstandard" || r.Name == "mscorlib") continue;
                    try { queue.Enqueue(Assembly.Load(r)); }
                    catch (Exception) { }
                }
            }
            return result;
        }
    }
}
