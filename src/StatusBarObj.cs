/*
 * Keeps a world-space status bar above a followed transform, which defaults to its parent. Every
 * LateUpdate it raises and enlarges the bar with camera distance and turns it to face the camera.
 */
using UnityEngine;

public class StatusBarObj:MonoBehaviour{
    public Transform followTF;
    public float distScaleCoef=0.05f;
    public float distScaleCoefY=0.08f;
    public float distRaiseYCoef=0.0002f;
    public bool useCamLocalOffsetY;
    public float offsetY;
    public float minScale=1;

    Transform tf;
    Transform camTF;

    void Start(){
        tf=transform;
        if(followTF==null){followTF=tf.parent;}
        camTF=Camera.main.transform;
        offsetY+=followTF.localPosition.y;//adjust it for our current height in each gameVehicle (editor controlled. = see localPosition.y in unity inspector)
    }

    void LateUpdate(){
        float dist=Vector3.Distance(followTF.position, camTF.position);
        tf.position=followTF.position+(useCamLocalOffsetY?camTF.up*offsetY:Vector3.up*offsetY)*(1+dist*distRaiseYCoef);
        // With the default coefficients, at 100 units the scale is 1+5=6 on X and Z and 1+8=9 on
        // Y.
        float scale=minScale+dist*distScaleCoef;
        float scaleY=minScale+dist*distScaleCoefY;
        tf.localScale=new Vector3(scale,scaleY,scale);
        tf.LookAt(camTF.position);
        // LookAt aims the forward axis at the camera, and the 180-degree turn flips it so the
        // bar's front faces the viewer.
        tf.Rotate(0, 180, 0);
    }
}
