/*
 * Relays gameplay moments to the Poki web SDK. Starting play, dying, reviving and leaving a room
 * start or stop gameplay tracking, and a round win triggers happyTime. An ad request silences all
 * audio until the SDK's commercial-break callback restores it.
 */
using UnityEngine;

public class Poki : MonoBehaviour {

    public static Poki s;

    public GameObject[] disableOnAwake;
    public bool finishedRound=false;
    public bool hasShownLogginAd=false;//so only show first login ad on the menu.

    void Awake () {

	}

    public void StartGame()
    {
        Debug.Log("POKI EVENT >> PokiTrackingScreen.gameplayStart");
        PokiUnitySDK.Instance.gameplayStart();
    }

    public void clientDied()
    {
        print("Poki: clientDied");
        PokiUnitySDK.Instance.gameplayStop();
    }

    public void clientRevived()
    {
        print("Poki: clientRevived");
        PokiUnitySDK.Instance.gameplayStart();
    }

    public void clientWonRound()
    {
        print("Poki: clientWonRound");
        PokiUnitySDK.Instance.happyTime(1.0f);
    }

    public void clientWonKill()
    {
    }

    public void leaveRoom()
    {
        finishedRound=true;
        PokiUnitySDK.Instance.gameplayStop();
    }
    public void RequestAd()
    {
        muteMusic();
        // The callback is assigned before commercialBreak is called, so the unmute handler is
        // already in place when the break ends.
        PokiUnitySDK.Instance.commercialBreakCallBack = adCompleted;
        PokiUnitySDK.Instance.commercialBreak();
    }

    void adCompleted()
    {
        unMuteMusic();
    }

    void muteMusic()
    {
        Debug.Log("Muting music");
        // AudioListener.volume is global, so this silences every AudioSource, not only the music.
        AudioListener.volume = 0.0f;
    }

    void unMuteMusic()
    {
        Debug.Log("Unmuting music");
        AudioListener.volume = 1.0f;
    }
}
