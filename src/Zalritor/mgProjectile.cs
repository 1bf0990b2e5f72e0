using UnityEngine;
using Zalritor.Net;

namespace Zalritor {
	/// <summary>
	/// A shell, grenade charge or mine charge. It flies straight from where it was fired and
	/// bursts on reaching an enemy or at the end of its life, hurting the firer's enemies within
	/// splashRadius. Only the firer's machine deals the damage: the client's hits go to the room as
	/// RPCdoDamage, local bots and single player apply them directly.
	/// </summary>
	public class mgProjectile : MonoBehaviour {
		public float damage = 25;
		public float speed = 300;
		public float splashRadius = 8;
		public float hitRadius = 3;
		public float lifeTime = 3;
		public GameObject explosionPrefab;
		public GameObject splashPrefab;

		// Snapshots of the latest shot, read by QA probes.
		public static float lastTravelDist = -1f;
		public static float lastFireTime = -1f;
		public static int qaFireCount;
		public static int qaExplodeCount;

		Player owner;
		Vector3 startPos;
		float timeFired;
		bool launched;
		bool exploded;

		/// <summary>
		/// Arms the projectile for its firer. A target turns it toward that point first; launch
		/// sets it flying (a mine is armed without it).
		/// </summary>
		public void fire(Player firer, Transform target, bool launch) {
			owner = firer;
			if (target != null) transform.LookAt(target.position);
			startPos = transform.position;
			timeFired = Time.time;
			launched = launch;
			lastFireTime = Time.time;
			qaFireCount++;
		}

		void FixedUpdate() {
			if (!launched || exploded) return;
			transform.position += transform.forward * speed * Time.fixedDeltaTime;
			if (Time.time - timeFired > lifeTime || enemyWithin(hitRadius)) explode();
		}

		/// <summary>
		/// True when an enemy of the firer is within the splash radius; that enemy and any others
		/// there are then hurt.
		/// </summary>
		public bool checkArea() {
			if (!enemyWithin(splashRadius)) return false;
			lastTravelDist = Vector3.Distance(startPos, transform.position);
			qaExplodeCount++;
			dealSplashDamage();
			return true;
		}

		public void explode() {
			if (exploded) return;
			exploded = true;
			lastTravelDist = Vector3.Distance(startPos, transform.position);
			qaExplodeCount++;
			dealSplashDamage();
			if (explosionPrefab != null) Destroy(Instantiate(explosionPrefab, transform.position, Quaternion.identity), 3f);
			Destroy(gameObject);
		}

		/// <summary>
		/// Hit water: a splash and no damage.
		/// </summary>
		public void splash() {
			exploded = true;
			if (splashPrefab != null) Destroy(Instantiate(splashPrefab, transform.position, Quaternion.identity), 3f);
			Destroy(gameObject);
		}

		bool enemyWithin(float radius) {
			if (owner == null || Game.s == null) return false;
			foreach (Player enemy in Game.s.getTeamEnemies(owner)) {
				PlayerEntity entity = enemy.curEntity;
				if (entity != null && entity.isAlive && Vector3.Distance(entity.tf.position, transform.position) <= radius) return true;
			}
			return false;
		}

		/// <summary>
		/// Damage falls from full at the centre to none at the edge, following dmgDistPow, and
		/// grows with the firer's damage upgrade.
		/// </summary>
		void dealSplashDamage() {
			Game g = Game.s;
			if (g == null || owner == null) return;
			if (Game.isMultiplayer && !owner.isClient && !owner.isBot) return;
			float distPow = GameData.s != null ? GameData.s.settings.dmgDistPow : 1f;
			float upgrade = owner.curEntity != null ? owner.curEntity.damageUpgrade : 0f;
			foreach (Player victim in g.getTeamEnemies(owner)) {
				PlayerEntity entity = victim.curEntity;
				if (entity == null || !entity.isAlive) continue;
				float dist = Vector3.Distance(entity.tf.position, transform.position);
				if (dist > splashRadius) continue;
				float amount = -damage * (1 - Mathf.Pow(dist / splashRadius, distPow)) * (1 + upgrade);
				Vector3 relativePos = transform.position - entity.tf.position;
				if (owner.isClient) {
					victim.dmgLocalPlayerCaused -= amount;
					owner.damageICausedSinceCapture -= amount;
				}
				if (Game.isMultiplayer && owner.isClient && owner.netPlayer != null && NetworkSession.InRoom) {
					owner.netPlayer.NetworkView.SendRpc("RPCdoDamage", RpcTarget.All, owner.networkId, victim.networkId, amount, relativePos, PlayerEntity.InjuryCause.Projectile);
				} else if (!Game.isMultiplayer || victim.isClient || victim.isBot) {
					entity.addHealth(amount, PlayerEntity.InjuryCause.Projectile);
					if (!entity.isAlive) creditLocalKill(g, victim, entity);
				}
			}
		}

		/// <summary>
		/// A kill decided on this machine alone (single player, or local bots).
		/// </summary>
		void creditLocalKill(Game g, Player victim, PlayerEntity victimEntity) {
			owner.killsWon++;
			g.addTeamKill(owner.teamNameEnum);
			GameManager gm = g.gameManager;
			if (gm == null) return;
			if (owner.isClient) {
				gm.playerKilledEnemy(victim);
				int xp = victimEntity.getXPEarnedForKill(owner.curEntity);
				if (xp > 0) {
					owner.addXPearned(xp);
					gm.informXPEarned(Mathf.FloorToInt(xp * Game.xpCoef), "Kill");
				}
			} else if (owner.isBot) {
				gm.botKill(owner, victim);
			}
		}
	}
}
