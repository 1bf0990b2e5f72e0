/*
 * Drives a button that switches this object's AudioSource on and off, swapping the button sprite
 * to match and saving the state under the "muteMusic" player pref, where 1 means muted. Start
 * always begins muted and overwrites any saved value.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Button))]
[RequireComponent(typeof(AudioSource))]
public class MusicToggle : MonoBehaviour
{
    public Sprite onSprite;
    public Sprite offSprite;
    Button bMusic;
    AudioSource asrc;
    private int mutePref = 0;

    // Use this for initialization
    void Start()
    {
        bMusic = GetComponent<Button>();
        asrc = GetComponent<AudioSource>();
        bMusic.onClick.AddListener(() => { toggleMusic(); });

        asrc.enabled = false;
        asrc.Stop();
        bMusic.image.sprite = offSprite;
        mutePref = 1;
        PlayerPrefs.SetInt("muteMusic", mutePref);
    }

    /// <summary>
    /// Flips between 1 (muted) and 0 (playing).
    /// </summary>
    void toggleMusic() { updateMutePref(mutePref == 1 ? 0 : 1); }

    void updateMutePref(int newPref)
    {
        mutePref = newPref;
        PlayerPrefs.SetInt("muteMusic", mutePref);

        asrc.enabled = mutePref != 1;
        bMusic.image.sprite = mutePref == 1 ? offSprite : onSprite;
    }
}
