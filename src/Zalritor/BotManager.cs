using System.Collections.Generic;
using UnityEngine;
using Zalritor.AI;

namespace Zalritor {
	/// <summary>
	/// Local bots: a client alone in a room gets bots to play against, which leave when another
	/// player joins and come back when everyone else has left. The QA tools spawn fixed line-ups.
	/// Bots live on this machine only and use network ids from 900000 up, clear of room view ids.
	/// </summary>
	public class BotManager : MonoBehaviour {
		public static BotManager s;
		public const int FirstBotNetworkId = 900000;

		/// <summary>
		/// Bots-only scene testing: the game manager does not connect.
		/// </summary>
		public bool dbMode;
		[System.NonSerialized] public bool isActive;
		public int numBots = 4;
		/// <summary>
		/// 1-based car for every bot; 0 picks a random car per bot.
		/// </summary>
		public int forceCarChoiceNum;
		public Transform redSpawnTF;
		public Transform blueSpawnTF;
		[System.NonSerialized] public List<Player> bots = new List<Player>();
		static int botsMade;

		void Awake() {
			s = this;
		}

		/// <summary>
		/// Fills the teams around the client with numBots bots.
		/// </summary>
		public void startSpawnBots() {
			isActive = true;
			Game g = Game.s;
			int red = g != null && g.hasClient && g.client.teamName == "red" ? 1 : 0;
			int blue = g != null && g.hasClient && g.client.teamName == "blue" ? 1 : 0;
			for (int i = 0; i < numBots; i++) {
				string team = red <= blue ? "red" : "blue";
				if (team == "red") red++; else blue++;
				spawnBot(team, carChoice(), BotBrain.StrategyCaptureTheFlag);
			}
		}

		/// <summary>
		/// Another player arrived: the bots make room.
		/// </summary>
		public void otherPlayerJoinedRoom() {
			despawnBots();
		}

		public void allPlayersLeftRoom() {
			if (!isActive) startSpawnBots();
		}

		public void goalWon(PlayerEntity botEntity) {
			if (botEntity == null || botEntity.player == null || Game.s == null) return;
			botEntity.player.goalsWon++;
			Game.s.addTeamGoal(botEntity.player.teamNameEnum, botEntity.player);
		}

		public void spawnDeathmatchPair(int carChoiceNum) {
			isActive = true;
			spawnBot("red", carChoiceNum, "Deathmatch");
			spawnBot("blue", carChoiceNum, "Deathmatch");
		}

		public void spawnTeamMatch(int perTeam, int carChoiceNum) {
			isActive = true;
			for (int i = 0; i < perTeam; i++) {
				spawnBot("red", carChoiceNum, "TeamMatch");
				spawnBot("blue", carChoiceNum, "TeamMatch");
			}
		}

		/// <summary>
		/// A still blue target and the given number of red attackers.
		/// </summary>
		public void spawnBotsVsDummy(int attackers, int carChoiceNum) {
			isActive = true;
			spawnBot("blue", carChoiceNum, BotBrain.StrategyDummy);
			for (int i = 0; i < attackers; i++) spawnBot("red", carChoiceNum, "Attack");
		}

		public void despawnBots() {
			isActive = false;
			foreach (Player bot in bots) {
				if (bot == null) continue;
				if (bot.curEntity != null) Destroy(bot.curEntity.gameObject);
				Destroy(bot.gameObject);
			}
			bots.Clear();
		}

		int carChoice() {
			if (forceCarChoiceNum > 0) return forceCarChoiceNum;
			int cars = GameData.s != null && GameData.s.settings.carPrefabs != null ? GameData.s.settings.carPrefabs.Length : 1;
			return Random.Range(1, Mathf.Max(1, cars) + 1);
		}

		Player spawnBot(string team, int carChoiceNum, string strategy) {
			botsMade++;
			Transform spawn = team == "red" ? (redSpawnTF != null ? redSpawnTF : Base.red?.spawnTF) : (blueSpawnTF != null ? blueSpawnTF : Base.blue?.spawnTF);
			GameObject botObj = new GameObject("Bot " + botsMade);
			if (spawn != null) {
				botObj.transform.position = spawn.position + spawn.right * (4f * (bots.Count % 5));
				botObj.transform.rotation = spawn.rotation;
			}
			Player bot = botObj.AddComponent<Player>();
			bot.isBot = true;
			bot.nickname = "Bot " + botsMade;
			bot.init(false, FirstBotNetworkId + botsMade, 0, team, carChoiceNum, false);
			if (bot.curEntity == null) {
				Destroy(botObj);
				return null;
			}
			BotBrain brain = bot.curEntity.GetComponent<BotBrain>();
			if (brain == null) brain = bot.curEntity.gameObject.AddComponent<BotBrain>();
			brain.StrategyName = strategy;
			bot.curEntity.botBrain = brain;
			bot.assignIsEnemy();
			bots.Add(bot);
			return bot;
		}
	}
}
