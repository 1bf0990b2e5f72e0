// Stand-in for Unity's VideoPlayer: no video decoder exists here, so preparing or playing reports an error and no frame shows.
using System.IO;

namespace UnityEngine.Video
{
    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public event EventHandler prepareCompleted;
        public event ErrorEventHandler errorReceived;

        public string url { get; set; }
        public bool playOnAwake { get; set; } = true;
        public Camera targetCamera { get; set; }

        // The index of the frame showing; -1 while none is.
        public long frame => -1;

        public void Prepare() => errorReceived?.Invoke(this, Failure());

        // Playing prepares first, which fails the same way.
        public void Play() => Prepare();

        string Failure()
        {
            if (string.IsNullOrEmpty(url)) return "No video URL is set.";
            if (!url.Contains("://") && !File.Exists(url)) return "Cannot read file " + url + ".";
            return "No video decoder is available to open " + url + ".";
        }
    }
}
