// Stand-in for Unity's AudioListener: the global pause flag and volume, kept as plain state.
namespace UnityEngine
{
    public sealed class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
        public static float volume { get; set; } = 1f;
    }
}
