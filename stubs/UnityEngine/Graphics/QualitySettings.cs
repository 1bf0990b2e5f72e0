// Stand-in for Unity's QualitySettings: quality options kept as plain state.
using System;

namespace UnityEngine
{
    public static class QualitySettings
    {
        // Raised with (previous, new) level when the quality level changes; nothing changes it here.
        public static event Action<int, int> activeQualityLevelChanged;

        // Only the default level exists here.
        public static int GetQualityLevel() => 0;

        public static int antiAliasing { get; set; }
        public static bool softParticles { get; set; }
        public static bool realtimeReflectionProbes { get; set; }
    }
}
