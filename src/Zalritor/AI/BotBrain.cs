/*
 * Each physics step runs one pass in a fixed order: nearestEnemy sets target, chooseIntent reads
 * it to set intent and botTargetPos, steerToward turns that point into throttle and steer, drive
 * writes them into a car's or soldier's controls, and aim uses target again for the gun. Only the
 * fields carry state between steps, mainly the stuck counter and the reversing countdown.
 */
using UnityEngine;

namespace Zalritor.AI {
	/// <summary>
	/// A bot's driver. Each physics step it picks the nearest living enemy, decides what to do
	/// (carry a flag home, attack, fetch the enemy flag, or roam), steers its entity toward that
	/// point, backs out when stuck, and fires when the target is in range and in front.
	/// </summary>
	public class BotBrain : MonoBehaviour {
		public enum Intent { None, Roam, Attack, GrabFlag, ReturnFlag }
		public enum IntentMode { Idle, Drive, Unstick }

		public const string StrategyCaptureTheFlag = "CaptureTheFlag";
		public const string StrategyDummy = "Dummy";

		/// <summary>
		/// CaptureTheFlag also goes for flags; Dummy stands still; any other strategy only fights.
		/// </summary>
		public string StrategyName = StrategyCaptureTheFlag;
		public float attackRange = 150;
		public float fireDot = 0.9f;
		public float flagReachDist = 8;
		public int stuckFramesLimit = 100;
		public int unstickFrames = 50;

		[System.NonSerialized] public PlayerEntity target;
		[System.NonSerialized] public Intent intent;
		[System.NonSerialized] public IntentMode intentMode;
		[System.NonSerialized] public Vector3 botTargetPos;
		[System.NonSerialized] public int cFrame;
		[System.NonSerialized] public int cStuckframes;
		/// <summary>
		/// Set afresh by aim each step: true when the target is more than 10 units above and under
		/// 30 units away horizontally.
		/// </summary>
		[System.NonSerialized] public bool bellyShotActive;
		public bool hasNavMeshFollower;

		int unstickFramesLeft;
		PlayerEntity entity;

		public bool HasDriveOverride => unstickFramesLeft > 0;

		void Awake() {
			entity = GetComponent<PlayerEntity>();
		}

		void FixedUpdate() {
			cFrame++;
			Game g = Game.s;
			if (entity == null || entity.player == null || g == null) return;
			// Zeroing the inputs and the gun here keeps an idle bot from holding its last throttle
			// or firing on.
			if (StrategyName == StrategyDummy || !entity.isAlive || entity.isFrozen || g.gameState != GameState.Battle) {
				intent = Intent.None;
				intentMode = IntentMode.Idle;
				drive(0, 0);
				aim(false);
				return;
			}

			target = nearestEnemy(g);
			chooseIntent();
			steerToward(botTargetPos);
			aim(true);
		}

		PlayerEntity nearestEnemy(Game g) {
			PlayerEntity nearest = null;
			float best = float.MaxValue;
			// Skips enemies without a living entity; on equal distance the first one found stays,
			// and null means no enemy is alive.
			foreach (Player enemy in g.getTeamEnemies(entity.player)) {
				PlayerEntity enemyEntity = enemy.curEntity;
				if (enemyEntity == null || !enemyEntity.isAlive) continue;
				float dist = Vector3.Distance(enemyEntity.tf.position, entity.tf.position);
				if (dist < best) {
					best = dist;
					nearest = enemyEntity;
				}
			}
			return nearest;
		}

		void chooseIntent() {
			Flag enemyFlag = FlagManager.s != null ? FlagManager.s.getFlagNamed(entity.player.enemyTeamName) : null;
			bool playsFlags = StrategyName == StrategyCaptureTheFlag && enemyFlag != null;
			// Priority runs top to bottom: a carried flag goes home even with an enemy close, a
			// near enemy beats a free flag, and a far enemy is chased only when there is no free
			// flag to fetch.
			if (entity.flagAttached != null && entity.homeBase != null) {
				intent = Intent.ReturnFlag;
				botTargetPos = entity.homeBase.tf.position;
			} else if (target != null && Vector3.Distance(target.tf.position, entity.tf.position) <= attackRange) {
				intent = Intent.Attack;
				botTargetPos = target.tf.position;
			} else if (playsFlags && enemyFlag.ownerPentity == null) {
				intent = Intent.GrabFlag;
				botTargetPos = enemyFlag.transform.position;
				// The grab happens during intent choice, as soon as the bot is within
				// flagReachDist (8 by default).
				if (Vector3.Distance(botTargetPos, entity.tf.position) <= flagReachDist) entity.grabFlag(enemyFlag);
			} else if (target != null) {
				intent = Intent.Attack;
				botTargetPos = target.tf.position;
			} else {
				intent = Intent.Roam;
				// The point moves with the bot, so roaming keeps it driving straight ahead.
				botTargetPos = entity.tf.position + entity.tf.forward * 50f;
			}
		}

		void steerToward(Vector3 point) {
			Vector3 local = entity.tf.InverseTransformPoint(point);
			// Steer is the sideways share of the distance, doubled: a point 5 right and 50 ahead
			// gives 5 / 50.2 × 2 ≈ 0.2, while 10 right and 10 ahead gives 1.41, clamped to 1.
			float steer = Mathf.Clamp(local.x / Mathf.Max(1f, local.magnitude) * 2f, -1f, 1f);
			float throttle = local.z >= 0 ? 1f : 0.5f;

			mgCar car = entity as mgCar;
			float speed = car != null ? car.curVelMag : (entity.rb != null ? entity.rb.linearVelocity.magnitude : 0f);
			// Throttle is never zero here, so every step under speed 1 counts; with the defaults,
			// 101 such steps in a row start 50 steps of reversing.
			cStuckframes = throttle != 0 && speed < 1f ? cStuckframes + 1 : 0;
			if (cStuckframes > stuckFramesLimit) {
				unstickFramesLeft = unstickFrames;
				cStuckframes = 0;
			}
			if (unstickFramesLeft > 0) {
				unstickFramesLeft--;
				intentMode = IntentMode.Unstick;
				drive(-1f, -steer);
			} else {
				intentMode = IntentMode.Drive;
				drive(throttle, steer);
			}
		}

		void drive(float throttle, float steer) {
			mgCar car = entity as mgCar;
			if (car != null) {
				car.throttle = throttle;
				car.steer = steer;
				car.turboDesired = false;
				return;
			}
			mgSoldier soldier = entity as mgSoldier;
			// Entities that are neither car nor soldier get no input.
			if (soldier != null) {
				soldier.controller.inputVertical = throttle;
				soldier.controller.inputSideways = steer;
			}
		}

		/// <summary>
		/// Fires only at a target in range and within fireDot of straight ahead, and never while
		/// bot shooting is switched off in the editor tools.
		/// </summary>
		void aim(bool active) {
			mgGun gun = entity.gun;
			bellyShotActive = false;
			if (gun == null) return;
			if (!active || target == null) {
				gun.botCanHitTarget = false;
				gun.isFiring = false;
				return;
			}
			Vector3 toTarget = target.tf.position - entity.tf.position;
			gun.aimPos = target.tf.position;
			Vector3 flat = new Vector3(toTarget.x, 0, toTarget.z);
			bellyShotActive = toTarget.y > 10f && flat.magnitude < 30f;
			// A fireDot of 0.9 allows about 26 degrees off straight ahead.
			gun.botCanHitTarget = toTarget.magnitude <= attackRange && Vector3.Dot(entity.tf.forward, toTarget.normalized) >= fireDot;
			bool shootingOff = GameEditor.s != null && GameEditor.s.disableBotShooting;
			gun.isFiring = gun.botCanHitTarget && !shootingOff;
		}
	}
}
