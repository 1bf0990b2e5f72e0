// Stands in for the Poki portal SDK: it records gameplay start/stop and happy-time events, and an ad break ends at once because there is never an ad to show.
using System;

public class PokiUnitySDK
{
    public static PokiUnitySDK Instance { get; } = new PokiUnitySDK();

    /// <summary>Called when an ad break ends (here: at once, with no ad shown).</summary>
    public Action commercialBreakCallBack;

    /// <summary>Between gameplayStart and gameplayStop.</summary>
    public bool GameplayActive { get; private set; }

    /// <summary>The intensity of the last happyTime call; 0 before any.</summary>
    public float LastHappyTime { get; private set; }

    public void gameplayStart()
    {
        GameplayActive = true;
    }

    public void gameplayStop()
    {
        GameplayActive = false;
    }

    public void happyTime(float intensity)
    {
        LastHappyTime = intensity < 0f ? 0f : intensity > 1f ? 1f : intensity;
    }

    /// <summary>No ad is available here, so the break completes immediately.</summary>
    public void commercialBreak()
    {
        commercialBreakCallBack?.Invoke();
    }
}
