// Stand-in for Unity's AudioClip: a named sound and its length.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public float length { get; set; }
    }
}
