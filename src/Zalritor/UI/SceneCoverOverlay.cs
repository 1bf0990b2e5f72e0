using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zalritor.MapContent;

namespace Zalritor.UI
{
    /// <summary>
    /// The full-screen cover drawn over a scene change. Begin starts fading it in; it counts as
    /// covered after FadeSeconds of real time. It lifts on Complete, or by itself when a new
    /// scene other than the transition hop becomes active.
    /// </summary>
    public static class SceneCoverOverlay
    {
        public const float FadeSeconds = 0.25f;

        private static bool _active;
        private static float _coveredAt;

        private static bool IsCovered => _active && Time.realtimeSinceStartup >= _coveredAt;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            _active = false;
            SceneManager.activeSceneChanged -= OnActiveSceneChanged;
            SceneManager.activeSceneChanged += OnActiveSceneChanged;
        }

        private static void OnActiveSceneChanged(Scene from, Scene to)
        {
            if (to.name != SceneRoutePlanner.TransitionScene) { Complete(); }
        }

        /// <summary>A second Begin while the cover is up keeps the running fade.</summary>
        public static void Begin()
        {
            if (_active) { return; }
            _active = true;
            _coveredAt = Time.realtimeSinceStartup + FadeSeconds;
        }

        public static CustomYieldInstruction WaitUntilCovered()
        {
            return new WaitUntil(() => !_active || IsCovered);
        }

        public static void Complete()
        {
            _active = false;
        }

        /// <summary>Covers the screen, then runs the action once covered.</summary>
        public static IEnumerator RunThen(Action action)
        {
            Begin();
            yield return WaitUntilCovered();
            action?.Invoke();
        }
    }
}
