/*
 * Runs the garage's Go button, a renderer-and-collider object whose material shows a slice of a
 * sprite's texture. Hovering swaps the sprite, and each frame the button checks the shared arrow
 * selection state; when the chosen vehicle is locked it shows the locked sprite and an OnGUI
 * message naming the rank or level needed. Clicking an unlocked choice hides the arrows and the
 * button, then DoGoRoutine plays the click sound, waits for the scene cover overlay, hides the
 * garage panels and requests the chosen map.
 */
using Zalritor;using Zalritor.UI;using System.Collections;using UnityEngine;
using QA = Zalritor.QA;

class btn_garage_Go:MonoBehaviour{
    bool debugMode;
    Game g;
    public AudioClip clickSnd;
    public Sprite btnTexture,btnTextureOV,btnTextureLocked;
    Sprite currentSprite;
    Material buttonMaterial;
    public GameObject leftArrow,rightArrow;
    public GameObject hideOnClick;
    public GUISkin customSkin;
    void Start(){
        buttonMaterial=GetComponent<Renderer>().material;
        SetButtonSprite(btnTexture);

        g=Game.s;
        if(debugMode){Camera.main.enabled=false;MainMenu.s.loadChosenMap();}
        else if(GameObject.Find("screen_bg")){GameObject.Find("screen_bg").GetComponent<Renderer>().enabled=false;}
    }
    void OnMouseEnter(){SetButtonSprite(btnTextureOV);}
    void OnMouseExit(){SetButtonSprite(btnTexture);}
    void SetButtonSprite(Sprite sprite)
    {
        // Skips redundant updates, and does nothing when there is no material.
        if(currentSprite==sprite||buttonMaterial==null){return;}
        currentSprite=sprite;
        if(sprite==null){buttonMaterial.mainTexture=null;return;}
        var tex=sprite.texture;
        var rect=sprite.textureRect;
        buttonMaterial.mainTexture=tex;
        // Scale and offset pick out the sprite's rect within its texture: a 128x64 sprite at
        // (256,0) on a 512x512 texture gives scale (0.25,0.125) and offset (0.5,0).
        buttonMaterial.mainTextureScale=new Vector2(rect.width/tex.width,rect.height/tex.height);
        buttonMaterial.mainTextureOffset=new Vector2(rect.x/tex.width,rect.y/tex.height);
    }

    string msg="";
    void Update(){
        if(btn_garage_Arrow2.curChoiceLocked)
        {
            SetButtonSprite(btnTextureLocked);
            // One is subtracted from the chosen number to index the per-vehicle requirement
            // arrays.
            int index=btn_garage_Arrow2.curChosenNum-1;
            int reqLevel=QA.GarageTankRows.GetOrDefault(GameData.s.settings.reqLevelCars,index);
            int reqRank=QA.GarageTankRows.GetOrDefault(GameData.s.settings.reqRankCars,index);
            if(btn_garage_Arrow2.curChoiceLockedRank)
            {
                msg="Locked Until Rank "+reqRank;
            }else{msg="Locked Until Level "+reqLevel;}
            // A required level of 999999 marks an entry that is not yet available and overrides
            // the rank or level text.
            if(reqLevel==999999){msg="Coming Soon!";}
        }else if(currentSprite==btnTextureLocked){SetButtonSprite(btnTexture);msg=null;}
    }

    void OnMouseDown(){
        if(!btn_garage_Arrow2.curChoiceLocked)
        {
            SetButtonSprite(btnTexture);
            leftArrow.GetComponent<Renderer>().enabled=false;leftArrow.GetComponent<Collider>().enabled=false;
            rightArrow.GetComponent<Renderer>().enabled=false;rightArrow.GetComponent<Collider>().enabled=false;
            // Turning off the renderers and colliders hides both arrows and this button and blocks
            // further clicks before the load begins.
            gameObject.GetComponent<Renderer>().enabled=false;gameObject.GetComponent<Collider>().enabled=false;
            DoGo();
        }
    }    

    public void DoGo(){
        // The lock is checked again because DoGo is public and can be reached without OnMouseDown.
        if (btn_garage_Arrow2.curChoiceLocked) return;
        StartCoroutine(DoGoRoutine());
    }

    // Plays the click and covers the screen before the chosen map is requested.
    IEnumerator DoGoRoutine(){
        if(clickSnd!=null&&Camera.main){AudioSource.PlayClipAtPoint(clickSnd,Camera.main.transform.position);}

        SceneCoverOverlay.Begin();
        yield return SceneCoverOverlay.WaitUntilCovered();

        // Hide this scene's garage UI before the map loads.
        if(GarageUI.s){
            if(hideOnClick){hideOnClick.SetActive(false);}
            if(GarageUI.s.upgradesPanel){GarageUI.s.upgradesPanel.SetActive(false);}
        }

        GarageMapLoad.RequestChosenMap();
    }

    void OnGUI(){
	if(msg!=null){
	    GUI.skin=customSkin;
	    var labelStyle=GUI.skin.GetStyle("huge");
	    float textX=Screen.width*0.1f;
	    float textY=Screen.height*0.6f;
	    labelStyle.normal.textColor=new Color(0.15f,0.1f,0.1f);
	    // The label is drawn three times: a dark copy offset down-right as a shadow, a light copy
	    // offset up-left as a highlight, then the red text on top.
	    GUI.Label(new Rect(textX+2,textY+2,Screen.width,Screen.height),msg,labelStyle);
	    labelStyle.normal.textColor=new Color(1,0.6f,0.6f);
	    GUI.Label(new Rect(textX-2,textY-2,Screen.width,Screen.height),msg,labelStyle);
	    labelStyle.normal.textColor=new Color(1,0.2f,0.2f);
	    GUI.Label(new Rect(textX,textY,Screen.width,Screen.height),msg,labelStyle);}
    }
}
