/*
 * One static phase is shared by all calls: idle, ready after StartMatch, running after BeginMatch,
 * stopped after Stop, and State reports it at any time. BeginMatch needs ready, Stop needs ready
 * or running, and each refusal returns ok = false with a reason instead of throwing.
 */
using UnityEngine;

namespace Zalritor {
	/// <summary>
	/// Runs a bots-only team match for QA: StartMatch lines the bots up, BeginMatch starts the
	/// round, Stop removes them. Each call answers {ok, action, ...} like the editor cheats.
	/// </summary>
	public static class AgentMatchDirector {
		public const int BotsPerTeam = 2;
		static string phase = "idle";
		static string stopReason;

		public static object StartMatch() {
			// Only ready and running block a start, so a stopped match can be started again.
			if (phase == "ready" || phase == "running") return new { ok = false, action = "startAgentMatch", reason = "already-" + phase };
			BotManager bots = BotManager.s != null ? BotManager.s : Object.FindObjectOfType<BotManager>();
			if (bots == null) return new { ok = false, action = "startAgentMatch", reason = "no-botmanager" };
			if (Game.s == null) return new { ok = false, action = "startAgentMatch", reason = "no-game" };
			Application.runInBackground = true;
			// Uses the forced car when one is set, otherwise car 1 for every bot.
			bots.spawnTeamMatch(BotsPerTeam, bots.forceCarChoiceNum > 0 ? bots.forceCarChoiceNum : 1);
			phase = "ready";
			stopReason = null;
			return new { ok = true, action = "startAgentMatch", phase, bots = bots.bots.Count };
		}

		public static object BeginMatch() {
			if (phase != "ready") return new { ok = false, action = "beginAgentMatch", reason = "not-ready" };
			if (Game.s == null) return new { ok = false, action = "beginAgentMatch", reason = "no-game" };
			Game.s.startFirstRound();
			phase = "running";
			return new { ok = true, action = "beginAgentMatch", phase, gameState = Game.s.gameState.ToString() };
		}

		public static object Stop(string reason) {
			if (phase != "ready" && phase != "running") return new { ok = false, action = "stopAgentMatch", reason = "not-started" };
			// The phase becomes stopped even when no bot manager is left to despawn.
			if (BotManager.s != null) BotManager.s.despawnBots();
			phase = "stopped";
			stopReason = reason;
			return new { ok = true, action = "stopAgentMatch", phase, reason };
		}

		public static object State() {
			// Reports 0 bots when no bot manager exists.
			int botCount = BotManager.s != null ? BotManager.s.bots.Count : 0;
			return new {
				ok = true,
				action = "getAgentMatchState",
				phase,
				stopReason,
				bots = botCount,
				gameState = Game.s != null ? Game.s.gameState.ToString() : "no-game"
			};
		}
	}
}
