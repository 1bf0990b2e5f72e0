using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

/// <summary>
/// Plays a video file from StreamingAssets through Unity's VideoPlayer.
///
/// 'poster' is a static backdrop shown until the first video frame is ready, then
/// faded out. If the video fails, the backdrop stays.
/// </summary>
[RequireComponent(typeof(VideoPlayer))]
public class WebVideo : MonoBehaviour
{
    [Tooltip("File under StreamingAssets.")]
    public string filename="air-wars-2.mp4";

    [Tooltip("Static backdrop shown until the first video frame is ready. Optional.")]
    public Texture poster;

    [Tooltip("Seconds the poster takes to fade out once the video is playing.")]
    public float posterFadeSeconds=0.6f;

    VideoPlayer vidPlayer;
    CanvasGroup posterGroup;

    void Start()
    {
        vidPlayer=GetComponent<VideoPlayer>();
        // Playback waits for prepareCompleted, so Play runs only after preparing succeeds.
        vidPlayer.playOnAwake=false;
        if(poster!=null){posterGroup=CreatePoster();}
        // StreamingAssets is not browsable on WebGL: a directory listing of it fails,
        // so point at the known file instead.
        vidPlayer.url=Path.Combine(Application.streamingAssetsPath,filename);
        vidPlayer.prepareCompleted+=OnPrepared;
        vidPlayer.errorReceived+=OnVideoError;
        // On error the poster is never faded, so the backdrop stays up.
        vidPlayer.Prepare();
    }

    void OnDestroy()
    {
        if(vidPlayer==null){return;}
        // Unsubscribes so the player cannot call back into a destroyed component.
        vidPlayer.prepareCompleted-=OnPrepared;
        vidPlayer.errorReceived-=OnVideoError;
    }

    void OnPrepared(VideoPlayer player)
    {
        player.Play();
        if(posterGroup!=null){StartCoroutine(FadePosterOnceVideoShows());}
    }

    void OnVideoError(VideoPlayer player,string message)
    {
        Debug.LogWarning("[WebVideo] "+filename+" unavailable, keeping the static backdrop: "+message);
    }

    IEnumerator FadePosterOnceVideoShows()
    {
        // Waits until the frame index reaches 1, so a decoded frame is showing before the poster
        // fades.
        while(vidPlayer!=null && vidPlayer.frame<1){yield return null;}

        // The floor avoids dividing by zero when the fade time is zero or negative.
        var duration=Mathf.Max(0.01f,posterFadeSeconds);
        // Unscaled time keeps the fade running while Time.timeScale is 0.
        for(var t=0f;t<duration;t+=Time.unscaledDeltaTime)
        {
            var k=t/duration;
            // Smoothstep easing: at k=0.5 the alpha is 0.5, and it eases at both ends.
            posterGroup.alpha=1f-(k*k*(3f-2f*k));
            yield return null;
        }

        Destroy(posterGroup.gameObject);
        posterGroup=null;
    }

    /// <summary>Full-screen backdrop: on the player's camera near its far plane when
    /// there is a camera, otherwise an overlay canvas sorted below all others.</summary>
    CanvasGroup CreatePoster()
    {
        var cam=vidPlayer.targetCamera!=null?vidPlayer.targetCamera:Camera.main;

        var canvasObj=new GameObject("WebVideoPoster",typeof(Canvas),typeof(CanvasGroup));
        canvasObj.transform.SetParent(transform,false);
        var canvas=canvasObj.GetComponent<Canvas>();
        if(cam!=null)
        {
            canvas.renderMode=RenderMode.ScreenSpaceCamera;
            canvas.worldCamera=cam;
            // A far plane of 1000 gives 980, just inside the far plane and behind the scene
            // geometry.
            canvas.planeDistance=cam.farClipPlane*0.98f;
        }
        else
        {
            canvas.renderMode=RenderMode.ScreenSpaceOverlay;
            // -32768 is the lowest possible order, so every other overlay draws above it.
            canvas.sortingOrder=short.MinValue;
        }

        var imgObj=new GameObject("Poster",typeof(RectTransform),typeof(RawImage),typeof(AspectRatioFitter));
        imgObj.transform.SetParent(canvasObj.transform,false);
        var img=imgObj.GetComponent<RawImage>();
        img.texture=poster;
        img.raycastTarget=false;
        var fitter=imgObj.GetComponent<AspectRatioFitter>();
        // Envelope mode covers the whole screen, cropping edges instead of letterboxing.
        fitter.aspectMode=AspectRatioFitter.AspectMode.EnvelopeParent;
        // Falls back to 16:9 when the texture height is 0.
        fitter.aspectRatio=poster.height>0f ? (float)poster.width/poster.height : 16f/9f;

        var group=canvasObj.GetComponent<CanvasGroup>();
        group.alpha=1f;
        // Raycasts pass through, so the poster never blocks clicks on the UI.
        group.blocksRaycasts=false;
        group.interactable=false;
        return group;
    }
}
