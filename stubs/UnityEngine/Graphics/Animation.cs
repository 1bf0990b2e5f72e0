// Stand-in for Unity's legacy Animation: plays a clip for its length on the game clock (nothing moves).
namespace UnityEngine
{
    public sealed class Animation : Behaviour
    {
        float playingUntil = float.NegativeInfinity;

        public AnimationClip clip { get; set; }

        public bool isPlaying => Time.time < playingUntil;

        public bool Play() => clip != null && Start(clip);

        // Only the default clip is known, so any other name plays nothing.
        public bool Play(string animation) => clip != null && clip.name == animation && Start(clip);

        bool Start(AnimationClip c)
        {
            playingUntil = Time.time + c.length;
            return true;
        }
    }
}
