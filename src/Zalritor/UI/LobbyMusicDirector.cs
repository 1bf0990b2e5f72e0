/*
 * Twice a second, turns the lobby's room count and the local player's level into values from 0 to
 * 1 and writes them to the mixer parameters. Nothing is written until both a mixer and a
 * LobbyUIBridge exist.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace Zalritor.UI
{
    /// <summary>
    /// Updates AudioMixer exposed parameters "arousal" (0–1) and "valence" (0–1).
    /// Arousal is driven by the lobby's room count.
    /// Valence is driven by the local player's level.
    /// </summary>
    public class LobbyMusicDirector : MonoBehaviour
    {
        [Tooltip("AudioMixer that exposes 'arousal' and 'valence' parameters.")]
        public AudioMixer mixer;

        [Tooltip("Exposed mixer parameter name for energy/intensity.")]
        public string arousalParam = "arousal";

        [Tooltip("Exposed mixer parameter name for mood/positivity.")]
        public string valenceParam = "valence";

        [Tooltip("Room count that maps to maximum arousal (0–1 linear clamp).")]
        public int maxRoomsForArousal = 10;

        [Tooltip("Player level that maps to maximum valence (0–1 linear clamp).")]
        public int maxLevelForValence = 50;

        const float UpdateHz = 2f;
        float _nextUpdate;

        void Update()
        {
            if (mixer == null) { return; }
            if (Time.unscaledTime < _nextUpdate) { return; }
            // Unscaled time keeps the half-second interval running while the game is paused.
            _nextUpdate = Time.unscaledTime + 0.5f;

            var bridge = LobbyUIBridge.s;
            if (bridge == null) { return; }

            int rooms  = bridge.LastRoomCount;
            int level  = phpLogin.curLevel;

            // For example, 4 rooms with a maximum of 10 gives 0.4, and 15 rooms gives 1.
            // Mathf.Max(1, ...) keeps a maximum of 0 or less from dividing by zero.
            float arousal = Mathf.Clamp01((float)rooms  / Mathf.Max(1, maxRoomsForArousal));
            float valence = Mathf.Clamp01((float)level  / Mathf.Max(1, maxLevelForValence));

            mixer.SetFloat(arousalParam, arousal);
            mixer.SetFloat(valenceParam, valence);
        }
    }
}
