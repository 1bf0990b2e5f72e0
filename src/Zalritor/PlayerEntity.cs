using UnityEngine;
using Zalritor.AI;
using Zalritor.Core.Math;
using Zalritor.Net;

namespace Zalritor {
	/// <summary>
	/// Something a player drives or walks as: health, team colour and home base, the gun, the
	/// carried flag, upgrades, and death and respawn. Its owner (the client, or the bot's machine)
	/// is authoritative for its health and respawns it; other machines follow by RPC.
	/// </summary>
	public class PlayerEntity : MonoBehaviour {
		public enum InjuryCause {
			None,
			Projectile,
			CarExplosion,
			Suicide
		}

		public Player player;
		public mgGun gun;
		public BotBrain botBrain;
		public Base homeBase;
		public CarCam carCam;
		[System.NonSerialized] public Flag flagAttached;
		/// <summary>
		/// Scene-wide id of a drivable car; 0 for entities that are not.
		/// </summary>
		public int netID;

		public float maxHealth = 100;
		public float health = 100;
		/// <summary>
		/// Multiplies damage taken: 1 takes it all, 0 is invincible. Lowered by armour upgrades.
		/// </summary>
		public float armorCoef = 1;
		public float healthRegenRate;
		public float damageUpgrade;
		public float gunRechargeUpgrade;
		public float baseShootDelay = 0.5f;
		public float turboJuiceBurnRate = 20;
		[System.NonSerialized] public float distToCam;
		[System.NonSerialized] public bool isFrozen;
		[System.NonSerialized] public int[] upgradeLevels = new int[Game.totalUpgrades];

		[SerializeField] MeshRenderer[] colorRenderers;

		public Transform tf { get; private set; }
		public Rigidbody rb { get; private set; }
		public bool isAlive => health > 0;

		float authoredArmorCoef = -1;
		float authoredHealthRegenRate;

		protected virtual void Awake() {
			init();
		}

		/// <summary>
		/// Finds its parts and remembers its authored stats, which upgrades scale from.
		/// </summary>
		public virtual void init() {
			tf = transform;
			rb = GetComponent<Rigidbody>();
			if (gun == null) gun = GetComponentInChildren<mgGun>();
			if (gun != null) gun.pentity = this;
			if (authoredArmorCoef < 0) {
				authoredArmorCoef = armorCoef;
				authoredHealthRegenRate = healthRegenRate;
			}
		}

		protected virtual void Update() {
			Camera cam = Camera.main;
			distToCam = cam != null ? Vector3.Distance(tf.position, cam.transform.position) : 0f;
		}

		protected virtual void FixedUpdate() {
			if (isAlive && health < maxHealth && healthRegenRate > 0 && isOwnedHere) {
				health = Mathf.Min(maxHealth, health + healthRegenRate * Time.fixedDeltaTime);
			}
		}

		/// <summary>
		/// This machine decides the entity's health: it is the client's own, a local bot, or a
		/// single-player entity.
		/// </summary>
		protected bool isOwnedHere => player == null || player.isClient || player.isBot || !Game.isMultiplayer;

		public virtual void insertPlayer(Player newPlayer, bool isMine) {
			player = newPlayer;
			newPlayer.curEntity = this;
			if (gun != null) gun.pentity = this;
			if (!string.IsNullOrEmpty(newPlayer.teamName)) assignTeam(newPlayer.teamNameEnum);
		}

		/// <summary>
		/// Takes the team's base as home and paints the team colour.
		/// </summary>
		public void assignTeam(TeamName team) {
			homeBase = team == TeamName.Red ? Base.red : Base.blue;
			if (colorRenderers == null || GameData.s == null) return;
			Color color = team == TeamName.Red ? GameData.s.settings.colorTeamRed : GameData.s.settings.colorTeamBlue;
			foreach (MeshRenderer meshRenderer in colorRenderers) {
				if (meshRenderer != null && meshRenderer.material != null) meshRenderer.material.color = color;
			}
		}

		public void initPos(Transform spawn) {
			if (spawn == null) return;
			tf.position = spawn.position;
			tf.rotation = spawn.rotation;
			if (rb != null && !rb.isKinematic) {
				rb.linearVelocity = Vector3.zero;
				rb.angularVelocity = Vector3.zero;
			}
		}

		public void startFreezeMode() {
			isFrozen = true;
			if (rb != null) {
				rb.linearVelocity = Vector3.zero;
				rb.angularVelocity = Vector3.zero;
				rb.isKinematic = true;
			}
		}

		public void stopFreezeMode() {
			isFrozen = false;
			if (rb != null) rb.isKinematic = false;
		}

		/// <summary>
		/// A negative amount is damage, scaled by armorCoef; health stays within 0..maxHealth.
		/// </summary>
		public void addHealth(float amount, InjuryCause cause) {
			if (!isAlive) return;
			if (amount < 0) amount *= armorCoef;
			updateHealth(Mathf.Clamp(health + amount, 0, maxHealth), cause);
		}

		/// <summary>
		/// Sets health; crossing zero kills, and rising from zero is a new life.
		/// </summary>
		public void updateHealth(float newHealth, InjuryCause cause) {
			bool wasAlive = isAlive;
			health = newHealth;
			if (wasAlive && !isAlive) die(cause);
			else if (!wasAlive && isAlive && player != null) player.revived();
		}

		/// <summary>
		/// A death: the client counts it and drops a carried flag (telling the room), then the
		/// owner respawns the entity at its base after respawnDelay.
		/// </summary>
		protected virtual void die(InjuryCause cause) {
			if (player != null) {
				if (flagAttached != null) {
					string flagName = flagAttached.teamNameTxt;
					player.killedHoldingFlag = true;
					flagAttached.drop("Killed: " + player.nickname);
					if (player.isClient && Game.isMultiplayer && player.netPlayer != null && NetworkSession.InRoom) player.netPlayer.dropFlag(flagName);
				}
				if (player.isClient) {
					player.deathsDone++;
					if (GameManager.s != null) GameManager.s.setMyCustomProp("deathsDone", player.deathsDone + "");
				}
			}
			if (isOwnedHere) Invoke("revive", GameData.s != null ? GameData.s.settings.respawnDelay : 4f);
		}

		/// <summary>
		/// Back at the home base with full health; the client tells the room its new health.
		/// </summary>
		public void revive() {
			CancelInvoke("revive");
			if (homeBase != null) initPos(homeBase.spawnTF);
			updateHealth(maxHealth, InjuryCause.None);
			if (player != null && player.isClient && Game.isMultiplayer && player.netPlayer != null && NetworkSession.InRoom) {
				player.netPlayer.NetworkView.SendRpc("RPCnewHealth", RpcTarget.Others, player.networkId, health);
			}
		}

		/// <summary>
		/// XP the local client's team earns for this kill: the damage the client did in this life,
		/// plus the level-difference bonus, times earnXPcoef. Nothing without damage done.
		/// </summary>
		public int getXPEarnedForKill(PlayerEntity killer) {
			if (player == null || killer == null || killer.player == null || player.dmgLocalPlayerCaused <= 0) return 0;
			int xp = Mathf.RoundToInt(player.dmgLocalPlayerCaused) + XpMath.LevelDiffBonus(killer.player.curLevel, player.curLevel);
			float coef = GameData.s != null ? GameData.s.settings.earnXPcoef : 1f;
			return Mathf.RoundToInt(Mathf.Max(0, xp) * coef);
		}

		public void showDamageBlast(PlayerEntity attacker, mgProjectile projectile, Vector3 pos) {
			if (projectile == null || projectile.explosionPrefab == null) return;
			GameObject blast = Instantiate(projectile.explosionPrefab, pos, Quaternion.identity);
			if (player != null && player.isClient && GameData.s != null) blast.transform.localScale *= GameData.s.settings.clientSelfDmgBlastScale;
			Destroy(blast, 3f);
		}

		/// <summary>
		/// Upgrade levels in stat order: speed, gun recharge, damage, armour, armour recharge,
		/// turbo, turbo recharge. Each applies from the authored value, so assigning again does
		/// not compound.
		/// </summary>
		public virtual void assignUpgrades(int[] levels) {
			upgradeLevels = new int[Game.totalUpgrades];
			if (levels != null) System.Array.Copy(levels, upgradeLevels, Mathf.Min(levels.Length, upgradeLevels.Length));
			if (GameData.s == null) return;
			GameSettings settings = GameData.s.settings;
			gunRechargeUpgrade = upgradeLevels[1] * settings.rechargeGunUpgradeInfluence;
			damageUpgrade = upgradeLevels[2] * settings.damageUpgradeInfluence;
			armorCoef = authoredArmorCoef * Mathf.Max(0, 1 - upgradeLevels[3] * settings.armorUpgradeInfluence);
			healthRegenRate = authoredHealthRegenRate + upgradeLevels[4] * settings.armorRechargeUpgradeInfluence;
		}

		/// <summary>
		/// Picks up a flag when the round allows it; the client also tells the room.
		/// </summary>
		public void grabFlag(Flag flag) {
			if (flag == null || player == null || Game.s == null) return;
			if (!FlagCaptureGuard.CanGrabFlag(Game.s.gameState, this, flag)) return;
			flag.attachTo(this, "Grabbed by " + player.nickname);
			if (player.isClient && Game.isMultiplayer && player.netPlayer != null && NetworkSession.InRoom) {
				player.netPlayer.grabFlag(flag.teamNameTxt);
			}
		}
	}
}
