using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Zalritor.Net;

namespace Zalritor {
	/// <summary>
	/// One participant: the local client, another player seen over the network, or a bot. It
	/// holds the identity, team and battle counters, and drives one entity at a time (its car or
	/// its soldier).
	/// </summary>
	public class Player : MonoBehaviour {
		public int actorID;
		/// <summary>
		/// The network view id of this player's object; bots and mines use ids of their own.
		/// </summary>
		public int networkId;
		public int netID;
		public bool isBot;
		public bool isClient;
		public bool isEnemy;
		public string nickname = "";
		/// <summary>
		/// "red", "blue", or "" before a team is chosen.
		/// </summary>
		public string teamName = "";
		[System.NonSerialized] public mgNetPlayer netPlayer;

		public PlayerEntity curEntity;
		public mgCar drivingCar;
		public mgSoldier soldier;
		public bool canExitCar = true;

		public int curXP;
		public int curLevel;
		public int xpEarned;
		public int killsWon;
		public int deathsDone;
		public int flagsWon;
		public int goalsWon;
		public bool savedClientXP;

		public float damageICausedSinceCapture;
		/// <summary>
		/// Damage the local client has done to this player in its current life.
		/// </summary>
		public float dmgLocalPlayerCaused;
		public float secsSinceKilled;
		public bool killedHoldingFlag;
		public float timeOfLastActivity;
		public bool reported;
		/// <summary>
		/// "attackerId:damage:cause;" for each hit taken this life.
		/// </summary>
		public string damageRecord = "";

		public UnityEvent OnRevive = new UnityEvent();

		readonly Dictionary<int, int> lastDamageTimestamps = new Dictionary<int, int>();

		public Transform tf => curEntity != null ? curEntity.tf : transform;
		public bool isInCar => drivingCar != null && curEntity == drivingCar;
		public bool isAlive => curEntity != null && curEntity.isAlive;
		public TeamName teamNameEnum => teamName == "blue" ? TeamName.Blue : TeamName.Red;
		public string enemyTeamName => teamName == "red" ? "blue" : "red";
		public TeamName enemyTeamNameEnum => teamNameEnum == TeamName.Red ? TeamName.Blue : TeamName.Red;

		void Update() {
			secsSinceKilled += Time.deltaTime;
		}

		/// <summary>
		/// Sets the player up: ids, team, ownership. Its entity is the one on this object (isCar)
		/// or below it; without one, the chosen car (1-based carType) is spawned for it.
		/// </summary>
		public void init(bool isMine, int viewId, int actorId, string team, int carType, bool isCar) {
			isClient = isMine;
			networkId = viewId;
			actorID = actorId;
			if (team != null) teamName = team.ToLower();
			netPlayer = GetComponent<mgNetPlayer>();
			timeOfLastActivity = Time.time;

			PlayerEntity entity = isCar ? GetComponent<PlayerEntity>() : GetComponentInChildren<PlayerEntity>();
			if (entity == null && GameData.s != null && GameData.s.settings.carPrefabs != null && GameData.s.settings.carPrefabs.Length > 0) {
				GameObject[] cars = GameData.s.settings.carPrefabs;
				GameObject carObj = Instantiate(cars[Mathf.Clamp(carType - 1, 0, cars.Length - 1)], transform.position, transform.rotation);
				carObj.transform.SetParent(transform, true);
				entity = carObj.GetComponent<PlayerEntity>();
			}
			if (entity != null) entity.insertPlayer(this, isMine);
			if (isMine && Game.s != null) Game.s.client = this;
		}

		public int getXPearned() {
			return xpEarned;
		}

		public void addXPearned(int xp) {
			assignXPearned(xpEarned + xp);
		}

		/// <summary>
		/// The client publishes its XP earned so the other players' results agree.
		/// </summary>
		public void assignXPearned(int xp) {
			xpEarned = xp;
			if (isClient && GameManager.s != null) GameManager.s.setMyCustomProp("xpEarned", xpEarned + "");
		}

		public void resetXPearned() {
			xpEarned = 0;
		}

		public void assignLevel(int xp) {
			curXP = xp;
			curLevel = Game.calcLevel(xp);
		}

		/// <summary>
		/// Joins a team: its entity takes that team's base and colour. The client publishes the
		/// choice unless the change came from the network.
		/// </summary>
		public void assignTeam(string newTeamName, bool networkRequested = false) {
			teamName = (newTeamName ?? "").ToLower();
			if (curEntity != null) curEntity.assignTeam(teamNameEnum);
			if (isClient && !networkRequested && Game.isMultiplayer && GameManager.s != null) {
				GameManager.s.setMyCustomProp("teamName", teamName);
			}
		}

		public void assignTeam(TeamName team) {
			assignTeam(team.ToString());
		}

		public void assignIsEnemy() {
			Game g = Game.s;
			isEnemy = g != null && g.hasClient && g.client != this && teamName != g.client.teamName;
		}

		public List<Player> getTeamEnemies() {
			return new List<Player>(Game.s.getTeamEnemies(this));
		}

		/// <summary>
		/// Destroys this player's entity; the others are told so they see it too.
		/// </summary>
		public void selfDestruct(string msg) {
			if (netPlayer != null && Game.isMultiplayer && NetworkSession.InRoom && netPlayer.NetworkView != null) {
				netPlayer.NetworkView.SendRpc("RPCselfDestruct", RpcTarget.Others, networkId, msg);
			}
			if (curEntity != null) curEntity.updateHealth(0f, PlayerEntity.InjuryCause.Suicide);
		}

		/// <summary>
		/// Records a hit on this life. A hit from the same attacker whose message timestamp (ms)
		/// is not at least minDmgIntervalAllowedFromSamePlayer after the previous one is a
		/// duplicate or out of order, and is refused.
		/// </summary>
		public bool recordDamageThisLife(int attackerNetworkId, float dmg, PlayerEntity.InjuryCause cause, int timestamp) {
			int minIntervalMs = GameData.s != null ? Mathf.CeilToInt(GameData.s.settings.minDmgIntervalAllowedFromSamePlayer * 1000f) : 1;
			int previous;
			if (lastDamageTimestamps.TryGetValue(attackerNetworkId, out previous) && timestamp - previous < minIntervalMs) return false;
			lastDamageTimestamps[attackerNetworkId] = timestamp;
			damageRecord += attackerNetworkId + ":" + dmg + ":" + cause + ";";
			return true;
		}

		/// <summary>
		/// A new life: the hit records start over.
		/// </summary>
		public void revived() {
			lastDamageTimestamps.Clear();
			damageRecord = "";
			dmgLocalPlayerCaused = 0;
			OnRevive.Invoke();
		}

		/// <summary>
		/// The client shot a valentine heart: it counts as a kill.
		/// </summary>
		public void valentineKill() {
			killsWon++;
			if (isClient && GameManager.s != null) GameManager.s.setMyCustomProp("killsWon", killsWon + "");
		}
	}
}
