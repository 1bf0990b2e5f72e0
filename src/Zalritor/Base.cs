using UnityEngine;

namespace Zalritor {
	/// <summary>
	/// A team's home base: where its players spawn and where they bring the enemy flag to score.
	/// The client scores through GameManager (which tells the room); local bots score here.
	/// </summary>
	public class Base : MonoBehaviour {
		public static Base red;
		public static Base blue;
		public TeamName team;
		public Transform spawnPoint;
		public float captureDist = 15;

		public Transform tf { get; private set; }
		public Transform spawnTF => spawnPoint != null ? spawnPoint : tf;
		string teamNameTxt => team.ToString().ToLower();

		void Awake() {
			tf = transform;
			if (team == TeamName.Red) red = this;
			else blue = this;
		}

		void Update() {
			Game g = Game.s;
			if (g == null || g.gameState != GameState.Battle) return;
			if (g.hasClient && isCapturing(g.client)) {
				if (GameManager.s != null) GameManager.s.ClientWonFlag();
			}
			if (BotManager.s == null) return;
			foreach (Player bot in BotManager.s.bots) {
				if (bot == null || !isCapturing(bot)) continue;
				g.inform(bot.nickname + " captured the flag!", 5f);
				g.winningTeam = bot.teamName;
				g.flagCaptured(bot.curEntity);
				if (bot.teamNameEnum == TeamName.Red) g.teamRedFlags++;
				else g.teamBlueFlags++;
				g.updateTeamStats();
			}
		}

		/// <summary>
		/// A player of this team carrying the enemy flag within captureDist.
		/// </summary>
		bool isCapturing(Player player) {
			PlayerEntity entity = player.curEntity;
			if (entity == null || player.teamName != teamNameTxt || entity.flagAttached == null) return false;
			if (!FlagCaptureGuard.CanScoreFlag(Game.s.gameState, entity, entity.flagAttached)) return false;
			return Vector3.Distance(entity.tf.position, tf.position) <= captureDist;
		}
	}
}
