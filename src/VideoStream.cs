/*
 * Joins the StreamingAssets folder with the filename field, assigns the result to the required
 * VideoPlayer and starts playback in Start.
 */
using System.IO;
using UnityEngine;
using UnityEngine.Video;

/// <summary>
/// Plays a video file from StreamingAssets through the VideoPlayer.
/// </summary>
[RequireComponent(typeof(VideoPlayer))]
public class VideoStream : MonoBehaviour
{
    public string filename = "air-wars-2.mp4";

    VideoPlayer vidPlayer;

    void Start()
    {
        vidPlayer = GetComponent<VideoPlayer>();
        string videoUrl = "";
        if (string.IsNullOrEmpty(videoUrl))
        {
            videoUrl = Path.Combine(Application.streamingAssetsPath, filename);
        }

        vidPlayer.url = videoUrl;
        // Play is called straight away, without waiting for preparation to complete.
        vidPlayer.Play();
    }
}
