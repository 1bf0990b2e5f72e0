using System;
using UnityEngine;
using Zalritor.MapContent;

namespace Zalritor.UI
{
    /// <summary>
    /// Switches for the web UI overlay: whether it runs, which screens it owns instead of the
    /// legacy canvases, and the scenes where it stays hidden.
    /// </summary>
    public static class ReactUiSystem
    {
        private static bool _resultsOverlayForced;

        /// <summary>Player builds run the overlay when the game settings ask for it (webReactUi).</summary>
        public static bool EnabledInBuilds =>
            GameData.s == null || GameData.s.settings == null || GameData.s.settings.webReactUi;

        /// <summary>In the Editor the overlay runs unless UWB_DESKTOP_UI_DISABLE=1.</summary>
        public static bool DesktopUiEnabledInEditor =>
            Environment.GetEnvironmentVariable("UWB_DESKTOP_UI_DISABLE") != "1";

        /// <summary>Whether the overlay is up on this run, the same gates the desktop host applies.</summary>
        private static bool OverlayLive =>
            Application.isEditor
                ? DesktopUiEnabledInEditor
                : EnabledInBuilds && Environment.GetEnvironmentVariable("UWB_DESKTOP_UI_DISABLE") != "1";

        /// <summary>The overlay owns the lobby chrome unless LOBBY_LEGACY_CANVAS=1 rolls it back.</summary>
        public static bool PreferReactLobby()
        {
            return OverlayLive && Environment.GetEnvironmentVariable("LOBBY_LEGACY_CANVAS") != "1";
        }

        /// <summary>Round results go to the overlay when it is up and a game bridge publishes them.</summary>
        public static bool PreferReactResults()
        {
            return OverlayLive && GameUIBridge.s != null;
        }

        /// <summary>While set, the results screen shows the overlay even in a scene that hides it.</summary>
        public static void SetResultsOverlayForced(bool forced)
        {
            _resultsOverlayForced = forced;
        }

        /// <summary>The transition hop and the banned screen have no overlay screen of their own.</summary>
        public static bool IsSceneSuppressed(string sceneName)
        {
            return sceneName == SceneRoutePlanner.TransitionScene || sceneName == SceneRoutePlanner.BannedScene;
        }

        public static bool IsOverlaySuppressed(string sceneName)
        {
            return !_resultsOverlayForced && IsSceneSuppressed(sceneName);
        }
    }
}
