/*
 * A target that drifts near the local client's car, is shot by that client's projectiles and
 * respawns further ahead. Being hit by the client's fire credits a kill and spawns the detonator
 * effect. Falling too far behind also triggers the same respawn.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zalritor.Net;

namespace Zalritor {
	class Heart : MonoBehaviour {
		private Game g;
		public GameObject detonator;
		float lifeTime;
		
	    void Start() {
			g = FindObjectOfType<Game>();
	    }
	
	    void FixedUpdate() {
			lifeTime += Time.deltaTime;
			// Despawns only after 6 seconds alive and when more than 1000 units from the client's
			// car.
			if(g.hasClient && lifeTime > 6 && Vector3.Distance(transform.position, g.client.tf.position) > 1000) {
				die();
			}
	    }
	    
	    void OnCollisionEnter(Collision col) {
			if(col.gameObject.tag == "projectile") {
				MonoBehaviour.print("ROCKET HIT!");
				// Only projectiles fired by the local client's own player explode it.
				if(col.gameObject.GetComponent<mgGun>().pentity.player.isClient) {
					explode();
				}
			}
	    }
	    
	    void explode() {
		    MonoBehaviour.print("EXPLODE!");
			g.client.valentineKill();
			Instantiate(detonator, transform.position, Quaternion.identity);
			die();
	    }
	    
	    void die() {
		    // The copy appears 700 to 1099 units ahead of the client's car, shifted -200 to 199
		    // sideways and deep, at 300 to 499 units up.
		    Instantiate(gameObject, g.client.tf.position + (g.client.tf.forward * (700 + UnityEngine.Random.Range(0, 400))) + new Vector3(UnityEngine.Random.Range(-200, 200), 350 + UnityEngine.Random.Range(-50, 150), UnityEngine.Random.Range(-200, 200)), Quaternion.identity);
		    Destroy(gameObject);
		}
	}
}
