/*
 * Applies a reticle choice whenever the sibling SetPref reports a change. It reads the stored
 * string, looks up a sprite with that key in the sibling sprite holder, saves the sprite in
 * GameData and shows it briefly as the mouse cursor.
 */
using Zalritor;using UnityEngine;

[RequireComponent(typeof(SetPref),typeof(ISpriteHolder))]
public class SetReticlePref:MonoBehaviour{
    SetPref setPref;
    ISpriteHolder spriteHolder;

    void Start(){setPref=GetComponent<SetPref>();setPref.OnPrefValueChange.AddListener(SetPref);
                 spriteHolder=GetComponent<ISpriteHolder>();}

    void SetPref()
    {
        if(PlayerPrefs.GetString(setPref.prefName).Length>0)
        {
            var key=PlayerPrefs.GetString(setPref.prefName);
            var sprite=spriteHolder.GetSprite(key);

            if(sprite)
            {
                GameData.s.preferredReticle=sprite;
                // The cursor hotspot is fixed at 16,16 pixels from the texture's corner.
                Cursor.SetCursor(sprite.texture,Vector2.one*16,CursorMode.Auto);
            }
            else{Debug.LogError("OOPS! No Sprite named: "+key);}

            // The reset is scheduled for every non-empty key, even when no sprite was found, so
            // the preview cursor reverts to the system default after one second.
            Invoke(nameof(resetCursor),1f);
        }
        else{Debug.LogError("OOPS! There is no reticle preference to set for: "+setPref.prefName);}
    }

    void resetCursor()
    {
        Cursor.SetCursor(null,Vector2.zero,CursorMode.Auto);
    }
}
