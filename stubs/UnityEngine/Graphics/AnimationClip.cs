// Stand-in for Unity's AnimationClip: a named clip and its length in seconds.
namespace UnityEngine
{
    public sealed class AnimationClip : Object
    {
        public float length { get; set; }
    }
}
