using Zalritor;
using System.Collections;using System.Collections.Generic;using UnityEngine;

/// <summary>
/// Shows a loading object, then enters the named scene half a second later. The static instance is
/// set in Start, so it is null until then.
/// </summary>
public class LoadScene:MonoBehaviour{
    public GameObject loadingObj;//gameobject which shows that we are loading stuffs
    public GameObject hideObj;//gameobject that you might want to hide when starting the loading process, like a button etc..
    private string fullSceneName;//eg Lobby10

    public static LoadScene s;
    void Start(){s=this;}

    public void loadSceneName(string baseSceneName="Lobby",int? id=null)
    {
        // A null id keeps the base name; id 10 with the default base gives "Lobby10".
        fullSceneName=(id==null?baseSceneName:baseSceneName+id);

        if(hideObj){hideObj.SetActive(false);}
        loadingObj.SetActive(true);

        // The method is found by its string name, so renaming it breaks the delayed load without
        // an error.
        this.Invoke("doDelayedLoadScene",0.5f);//if we actually do the line below in the same frame, we would not see the loadingobj pop up in the screen at all!
    }
    void doDelayedLoadScene()
    {
        SceneRouter.Enter(fullSceneName);
    }
}
