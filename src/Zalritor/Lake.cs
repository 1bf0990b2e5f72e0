using System.Collections.Generic;
using UnityEngine;
using Zalritor.Net;

namespace Zalritor {
	public class Lake : MonoBehaviour {
		public static List<Lake> lakes;
		
		public Transform waterSurfaceTF;
		public Color underwaterFogColor;

		public float minCamHeight = 4;		// the closer to water's surface, the less high up the camera can go
		public float maxDepth = 3;			// cannot go much lower than this, for car and camera

		public float underwaterFogDist = 200;

		float waterY;
		mgCar car;
		bool playerIsInWater;
		bool fogEnabledAboveWater; // stores whether fog is enabled above water
		
		BoxCollider boxCol;
		Camera cam;

	    void Start() {
			// The first lake to start creates the list that all lakes share.
			if (lakes == null) lakes = new List<Lake>(); 
			lakes.Add(this);
			
			cam = Camera.main;
			
			boxCol = GetComponent<BoxCollider>();
			
			fogEnabledAboveWater = RenderSettings.fog;

	        waterY = waterSurfaceTF.position.y;
				
		}

		/// <summary>
		/// Disabling or destroying any one lake clears the whole shared list, not just its own
		/// entry.
		/// </summary>
		void OnDestroy() {
			lakes = null;
		}

		void OnDisable() {
			lakes = null;
		}

		void OnTriggerEnter(Collider col) {
			// Bullets splash whether or not a client exists yet.
			if(col.transform.root.tag == "Bullet") {
		        col.transform.root.GetComponent<mgProjectile>().splash();
		        return;
			}

			// The client's car is cached on the first trigger. With no client yet, the event is
			// dropped.
			if(car == null) {
				if(Game.s.client != null) {
					car = Game.s.client.drivingCar;
				}
				else return;
			}
			// Only the NetSphere child of the client car's player root counts as the car entering or leaving.
			if(col.transform.root.tag != "Player") return;
	        if(col.transform.name != "NetSphere") return;
	        if(!car || col.transform.root != car.transform.root) return;
	        
	        car.isInLake = true;
		}
		
		void OnTriggerExit(Collider col) {
			if(col.transform.root.tag != "Player") return;
	        if(col.transform.name != "NetSphere") return;
	        if(!car || col.transform.root != car.transform.root) return;
	        
	        car.isInLake = false;
		}
		
	    void FixedUpdate() {
			
			if(car == null) return;
			
			// Clamping applies only while the car is in the lake and below the surface.
			if(!car.isInLake || car.tf.position.y > waterY) return;
			
	        // camera should not be too close to water
			if(minCamHeight > 0 && cam.transform.position.y < waterY + minCamHeight) {
				cam.transform.position = new Vector3(cam.transform.position.x, waterY + minCamHeight, cam.transform.position.z);
			}
			
	        // car should not sink too much
			if(car.tf.position.y < waterY - maxDepth) {
				car.tf.position = new Vector3(car.tf.position.x, waterY - maxDepth, car.tf.position.z);
			}
			
			// With waterY 10 and maxDepth 3, the clamp above caps this depth at 3.
			car.underwaterDepth = waterY - car.tf.position.y;
        }
	}
	
}
