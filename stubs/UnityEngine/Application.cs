// Stand-in for Unity's Application: a playing desktop player with its paths; OpenURL is logged, Quit ends the frame loop.
using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Func<bool> wantsToQuit;
        public static event Action quitting;
        public static event Action unloading;

        internal static string persistentPath, streamingPath;
        internal static bool quitRequested;

        /// <summary>
        /// Always true in this stub, unlike Unity, where it is false in the editor outside play
        /// mode.
        /// </summary>
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused { get; internal set; } = true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;

        public static RuntimePlatform platform =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer
            : RuntimePlatform.LinuxPlayer;

        /// <summary>
        /// A fixed value here, where Unity reports the device's current reachability.
        /// </summary>
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;

        public static string productName => "Zalritor";
        public static string companyName => "Zalritor";
        public static string identifier => "com.zalritor.game";
        public static string version => "1.0";
        public static string unityVersion => "2022.3.0f1";
        public static string absoluteURL => "";

        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "Data");
        public static string streamingAssetsPath => streamingPath ?? Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static string persistentDataPath => persistentPath ?? DefaultPersistentPath();
        public static string temporaryCachePath => Path.Combine(Path.GetTempPath(), companyName, productName);

        static string DefaultPersistentPath()
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(home)) home = Path.GetTempPath();
            return Path.Combine(home, companyName, productName);
        }

        public static string loadedLevelName => SceneManagement.SceneManager.GetActiveScene().name;

        public static bool IsPlaying(Object obj) => true;

        /// <summary>
        /// Only logs the URL in this stub, where Unity opens it.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);

        public static void Quit() => Quit(0);

        /// <summary>
        /// The exit code is ignored here, unlike Unity, which returns it as the player's exit code.
        /// </summary>
        public static void Quit(int exitCode)
        {
            if (quitRequested) return;
            if (wantsToQuit != null)
                foreach (Func<bool> handler in wantsToQuit.GetInvocationList())
                    if (!handler()) return;
            quitRequested = true;
        }

        public static bool CanStreamedLevelBeLoaded(string levelName) => Scenes.CanLoad(levelName);
        public static bool CanStreamedLevelBeLoaded(int levelIndex) => Scenes.CanLoad(levelIndex);

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
            if (Engine.OnMainThread) logMessageReceived?.Invoke(condition, stackTrace, type);
        }

        internal static void RaiseQuitting()
        {
            try { quitting?.Invoke(); unloading?.Invoke(); }
            catch (Exception ex) { Debug.LogException(ex); }
        }

        internal static void Reset()
        {
            quitRequested = false;
            isFocused = true;
            targetFrameRate = -1;
            runInBackground = false;
            logMessageReceived = null;
            logMessageReceivedThreaded = null;
            wantsToQuit = null;
            quitting = null;
            unloading = null;
        }
    }
}
