/*
 * A timed mine that registers itself as a bot player. Start schedules explode after explodeDelay,
 * gives the mine a fresh id and joins it to the client's team. Once startCheckingAreaEnemies fires
 * its mgProjectile, FixedUpdate polls checkArea and explodes on a hit. In soccer games, touching
 * the ball or cow also sets it off. Explode spawns the explosion, hides the listed objects and
 * destroys the mine dieDelay later.
 */
using UnityEngine;

namespace Zalritor {
	public class ExplosiveMine : MonoBehaviour {
		public float explodeDelay = 10;
		public AudioClip[] launchSounds;

		private int id;
		public static int projID = 100;
		private float dieDelay;
		private bool isActive = true;
		mgProjectile mgProj;
		PlayerEntity entity;
		Player player;

		public GameObject[] hideOnExplodeObjs;
		public GameObject explosionObj;

		bool isCheckingArea;
		public float timeAlive;
		float launchTime;
		Game g;
		void Start() {
			g = Game.s;
			// With explodeDelay 10, dieDelay is 15, so a timer-driven mine is destroyed about 25 s
			// after Start.
			dieDelay = explodeDelay + 5;

			Invoke("explode", explodeDelay);

			entity = GetComponent<PlayerEntity>();
			entity.init();
			player = GetComponent<Player>();
			// projID is static and shared by every mine, so ids go 101, 102 and so on from its
			// initial 100.
			projID++;
			id = projID;
			player.init(false, id, id, g.client.teamName, 1, false);
			player.isBot = true;
			entity.insertPlayer(player, false);
			gameObject.tag = "Concrete";
			mgProj = GetComponent<mgProjectile>();

			if (launchSounds.Length > 0) {
				AudioClip clip = ( launchSounds[ Random.Range( 0, launchSounds.Length ) ] );
				GetComponent<AudioSource>().PlayOneShot(clip, 0.3f);
				GetComponent<AudioSource>().pitch = Random.Range(1.2f, 2.0f);
			}
			foreach (var item in gameObject.GetComponents<AudioSource>()) {
				item.dopplerLevel = 0;
				item.spatialBlend = 1;
			}

			launchTime = Time.time;
			
		}

		public void startCheckingAreaEnemies() {
			mgProj.fire(player, null, false);
			isCheckingArea = true;
		}

		public void explode() {
			// The timer, the area check and soccer collisions can all call explode, so only the
			// first call does anything.
			if (!isActive) return;
			isActive = false;
			Instantiate(explosionObj, transform.position, Quaternion.identity);
			Invoke( "die", dieDelay );

			foreach (var obj in hideOnExplodeObjs) obj.SetActive(false);
		}

		void die() {
			Destroy( gameObject );
		}

		private void FixedUpdate() {
			if (!isActive) return;
			if (!isCheckingArea) return;

			timeAlive = Time.time - launchTime;
			// There is a 2-second arming window, measured from launchTime in Start, before area
			// hits count.
			if (timeAlive > 2) {
				if (mgProj.checkArea()) {
					explode();
				}
			}

		}


		private void OnCollisionEnter( Collision col ) {
			if (Zalritor.GameData.s.settings.isSoccarGame) {
				if (col.collider.name == "SoccerBall" || col.transform.root.name == "SoccerCow") {
					explode();
				}
			}
		}
	}
}
