/*
 * Moves the camera along world X and Z in a 1:4 ratio while keeping it aimed at the origin. Speed
 * builds while z is negative, then decays by 2% per physics step, and readyForLogo is set once z
 * passes 10. The planet also spins slowly.
 */
using System.Collections;using System.Collections.Generic;
using UnityEngine;

class mgMarsCamOrbit : MonoBehaviour
{
    public GameObject mars;
    public GameObject flare;

    [HideInInspector]public bool readyForLogo;//true = move camera up

    Transform tf;

    float vel;

    void Start(){
        tf=transform;
    }

void FixedUpdate () {

	if(tf.position.z<0)
        {
            vel+=0.0004f;
        }
        else
        {
            if(tf.position.z>10)
            {
                readyForLogo=true;
            }
            vel*=0.98f;
        }
        tf.LookAt(Vector3.zero);
        tf.Translate(vel,0,vel*4,Space.World);

	mars.transform.RotateAroundLocal(new Vector3(0,1,0),0.1f*Time.deltaTime);
}
}
