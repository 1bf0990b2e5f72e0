/*
 * Pins a UI element over a world transform. Start finds a canvas on this object, then on a parent,
 * then anywhere in the scene, and caches the main camera. Each LateUpdate projects a point above
 * the target into screen space, converts it to an anchored position relative to the canvas centre,
 * and shrinks the element with distance.
 */
using UnityEngine;

public class UIFollowObj:MonoBehaviour{
    public Transform followTF;
    [Tooltip("height above followTF position")]public float height=1;
    public bool useCamLocalOffsetY=true;
    public float distRaiseYCoef=0.02f;
    public float distScaleCoef=0.0003f;
    public float minScale=0.4f;
    public float maxScale=1;

    RectTransform canvasRect;
    RectTransform rect;
    Camera cam;
    Transform camTF;

    void Start(){
        // Find the canvas
        Canvas canvas=transform.GetComponent<Canvas>();
        if(canvas==null)
        {
            canvas=transform.GetComponentInParent<Canvas>();
        }

        if(canvas==null)
        {
            canvas=GameObject.FindObjectOfType<Canvas>();
        }
        
        canvasRect=canvas.GetComponent<RectTransform>();
        rect=GetComponent<RectTransform>();

        cam=Camera.main;
        camTF=cam.transform;
    }

    void LateUpdate(){
        // A point behind the camera would still project to screen coordinates, so in that case the
        // element is hidden by scaling it to zero.
        bool inFrontOfCamera=camTF.InverseTransformPoint(followTF.position).z>0;
        if(inFrontOfCamera){
            var dist=Vector3.Distance(followTF.position, camTF.position);
            Vector3 pos=followTF.position+(useCamLocalOffsetY?camTF.up*height:Vector3.up*height)*(1+dist*distRaiseYCoef);
            Vector2 screenPos=RectTransformUtility.WorldToScreenPoint(cam, pos);
            // Subtracting half the canvas size turns the screen position, measured from the
            // bottom-left, into an offset from the canvas centre; this relies on the element being
            // anchored at the middle.
            rect.anchoredPosition=screenPos-canvasRect.sizeDelta/2;
            // With the defaults, 1000 units gives 1-0.3=0.7, and from 2000 units on the clamp
            // holds the scale at 0.4.
            float scale=1-dist*distScaleCoef;
            scale=Mathf.Clamp(scale, minScale, maxScale);
            rect.localScale=Vector3.one*scale;
        }
        else
        {
            rect.localScale=Vector3.zero;
        }
        
    }
}
