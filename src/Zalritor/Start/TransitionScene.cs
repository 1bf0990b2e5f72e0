using UnityEngine;
using UnityEngine.Video;

namespace Zalritor.Start
{
    /// <summary>"Transition": the hop between scenes while unused assets are freed, with a looping backdrop video.</summary>
    public static class TransitionScene
    {
        public static void Build()
        {
            var cam = GameScenes.Core();
            var video = Kit.Add<VideoStream>("TransitionVideo");
            video.GetComponent<VideoPlayer>().targetCamera = cam;
            Kit.Text("Text_Loading", Kit.Canvas("Canvas-Transition").transform, "LOADING...");
        }
    }
}
