/*
 * Runs the start-line stoplight and flag girl for the race countdown. startFlagGirl moves the flag
 * girl near the client car and plays her animation. startCountdown steps through the lights with
 * sounds every countTime seconds and then destroys the stoplight. While counting, FixedUpdate
 * lowers the light until it reaches local height 0, then pushes it back once the green step
 * arrives.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Zalritor {
    public class Stoplight : MonoBehaviour {
		public float         countTime = 2f;
		public bool          isActive;
		public bool          isFlagGirlActive;

		public Light         redLight;
		public Light         yellowLight;
		public Light         greenLight;

		public GameObject    FlagGirl;
		public GameObject    FlagGirlBody;
		public GameObject    FlagStick;
		/// <summary>
		/// Static, so it is shared by every Stoplight; Awake resets it to 0.
		/// </summary>
		public static int    cCount;
		public AudioClip     snd_ignition;
		public AudioClip     snd_Count;
		public AudioClip     snd_Go;
		public AudioClip     snd_Gunshot;
		AudioSource   snd;
		Game          g;

		void Awake () {
			g = Game.s;
			cCount = 0;
			if(FlagGirlBody) {
				FlagGirlBody.SetActive(false);
				FlagStick.SetActive(false);
			}
		}

        
		public void startFlagGirl() {
			isFlagGirlActive = true;
			if(FlagGirl != null) {
				Transform flagGirlTF = GameObject.Find("FlagGirl").transform;
				float yPos = flagGirlTF.position.y;
				// Placed 9 units ahead of and 4 units to the left of the client car, keeping the
				// flag girl's original height.
				flagGirlTF.position = g.client.tf.position + g.client.tf.forward * 9 - g.client.tf.right * 4;
				flagGirlTF.position = new Vector3(flagGirlTF.position.x,yPos,flagGirlTF.position.z);
				FlagGirlBody.SetActive(true);
				FlagStick.SetActive(true);
				FlagGirl.GetComponent<Animation>().Play();
			}
		}

		public IEnumerator startCountdown(){
			print("stoplight:startCountdown!");

			isActive = true;
			Light[] lights = { redLight, yellowLight, greenLight };
			foreach ( Light l in lights ) {
				l.gameObject.SetActive(false);
			}
			snd = gameObject.AddComponent<AudioSource>();
			snd.dopplerLevel = 0f;		

			// Steps: 1 plays ignition and count and turns on red; 2 plays count and moves to
			// yellow; 3 plays go and gunshot and moves to green; 4 only waits. That makes four
			// waits of countTime before die.
			while (cCount++ < 4){
				if(cCount == 1){
					snd.PlayOneShot(snd_ignition, g.sfxVol);
				}
				if(cCount < 3){
					snd.PlayOneShot(snd_Count, g.sfxVol);
				}else if (cCount == 3){
					snd.PlayOneShot(snd_Go, g.sfxVol);
					snd.PlayOneShot(snd_Gunshot, g.sfxVol);
				}
				if(cCount < 4){
					lights[cCount - 1].gameObject.SetActive(true);
					if(cCount > 1){
						lights[cCount - 2].gameObject.SetActive(false);
					}
				}
				yield return new WaitForSeconds(countTime);
			}
			die();
		}

		void die(){
			if(FlagGirl){
				Destroy(FlagGirl.gameObject,1f);				
			}
			Destroy(gameObject); //destroy light!
		}

		void FixedUpdate(){
			if(!isActive){
				return;
			}
			if(cCount >= 3){
				transform.Translate(0,0,-0.1f);
			}else{
				if(transform.localPosition.y > 0){
					transform.Translate(0,-0.1f,0);
				}
			}
		}
    }
}
