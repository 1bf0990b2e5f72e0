using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zalritor.Core.Net;
using Zalritor.Net;

namespace Zalritor {
	/// <summary>
	/// The scene's game state: who the local client is, the other players, the team scores and
	/// the round (start, clock, end with a winning team, results, next round). It also saves the
	/// client's XP to the backend and shows short messages to the player.
	/// </summary>
	public class Game : MonoBehaviour {
		public static Game s;

		// ---- Session-wide settings, kept across scenes.
		public static bool isSinglePlayer;
		public static bool netOff;
		public static bool isMultiplayer => !isSinglePlayer && !netOff;
		public static PlayMode playMode = PlayMode.Arena;
		public static ArenaMode arenaMode = TankOffArenaModePolicy.Enforce(ArenaMode.CaptureTheFlag);
		public static bool inEditorTestMapMode;
		public static bool upgradesEnabled = true;
		public static bool chatEnabled = true;
		/// <summary>
		/// 1-based car number; 0 means no car was chosen yet.
		/// </summary>
		public static int chosenCarNum;
		/// <summary>
		/// Multiplies XP for display only; saved XP stays raw.
		/// </summary>
		public static float xpCoef = 1f;
		public static string login = "";
		public static int curPlayerLevel;
		public static int curRank;
		/// <summary>
		/// Upgradeable stats per car: speed, gun recharge, damage, armor, armor recharge, turbo and
		/// turbo recharge.
		/// </summary>
		public const int totalUpgrades = 7;

		// ---- Race phases: free roam, then the race itself, then kill-all (which earns no rank
		// points).
		public const int kPhaseFreeRoam = 0;
		public const int kPhaseRace = 1;
		public const int kPhaseKillAll = 2;
		public static int chosenPhase = kPhaseRace;
		/// <summary>
		/// Finishers so far in this race; the next finisher takes rankCount + 1.
		/// </summary>
		public static int rankCount;

		public static string gameVersion => GameData.s != null && GameData.s.settings != null ? GameData.s.settings.networkVersion : "";
		public static string displayVersion => GameData.s != null && GameData.s.settings != null ? GameData.s.settings.displayVersion : "";

		/// <summary>
		/// Every racer in the scene: the client, the other players and the bots.
		/// </summary>
		public static int totalRacers => s != null ? s.getAllPlayers().Count() : 0;

		/// <summary>
		/// 1-based position of the current map in the settings' map list, 0 when it is not listed.
		/// </summary>
		public static int curMapLevelNum {
			get {
				if (GameData.s == null || GameData.s.settings == null || GameData.s.settings.maps == null) return 0;
				string scene = SceneManager.GetActiveScene().name;
				for (int i = 0; i < GameData.s.settings.maps.Length; i++) {
					var map = GameData.s.settings.maps[i];
					if (map != null && map.name.AlphaNum() == scene.AlphaNum()) return i + 1;
				}
				return 0;
			}
		}

		/// <summary>
		/// The match clock, in seconds, unaffected by time scale. Each master measures elapsed time
		/// on its own clock, so no shared epoch is needed.
		/// </summary>
		public static double MatchClockNow => Time.unscaledTime;

		static float levelDivider => GameData.s != null && GameData.s.settings != null && GameData.s.settings.calcLevelDivider > 0
			? GameData.s.settings.calcLevelDivider : 50f;

		/// <summary>
		/// Level 1 at 0 XP; level L starts at divider * (L-1)^2 XP. With divider 50: 50 XP is
		/// level 2, 200 XP level 3.
		/// </summary>
		public static int calcLevel(int xp) {
			return Mathf.FloorToInt(Mathf.Sqrt(Mathf.Max(0, xp) / levelDivider)) + 1;
		}

		/// <summary>
		/// XP the logged-in player still needs to reach the next level.
		/// </summary>
		public static int calcXPNeededForNextLevel() {
			int level = calcLevel(phpLogin.xp);
			return Mathf.Max(0, Mathf.CeilToInt(levelDivider * level * level) - phpLogin.xp);
		}

		/// <summary>
		/// Price of raising an upgrade from curLevel to curLevel + 1: 10, 20, 30... with a
		/// coefficient of 10.
		/// </summary>
		public static int costForUpgrade(int curLevel) {
			int coef = GameData.s != null && GameData.s.settings != null ? GameData.s.settings.costForUpgradeCoef : 10;
			return (curLevel + 1) * coef;
		}

		/// <summary>
		/// "m:ss", rounded up so the last second still shows 0:01.
		/// </summary>
		public static string getClockTxt(float secondsLeft) {
			int total = Mathf.Max(0, Mathf.CeilToInt(secondsLeft));
			return (total / 60) + ":" + (total % 60).ToString("00");
		}

		// ---- Scene state.
		[SerializeField] Player _client;
		public Player client {
			get { return _client; }
			set { _client = value; }
		}
		public bool hasClient => _client != null;

		public GameState gameState = GameState.None;
		public bool gameActive;
		public bool paused;
		public bool isChatFocused;
		public int cFrame;
		public float sfxVol = 1f;

		public double curTimeLeft;
		public double beganTimeLeft;
		public double prevTimeLeft;
		public double startTime;
		public double elapsedTime;
		public double startTimeRaceCountdown;
		public int countdownToNextRound;

		/// <summary>
		/// "red", "blue", or "" for no winner yet / a tie.
		/// </summary>
		public string winningTeam = "";
		public Base winningBase;
		public int teamRedKills, teamBlueKills;
		public int teamRedGoals, teamBlueGoals;
		public int teamRedFlags, teamBlueFlags;
		public bool flagCapturesDropBothFlags;
		public float distBetweenBases;
		public bool savingData;

		public List<Player> otherPlayers = new List<Player>();
		public Paths paths;
		public GameObject editorTestPlayerObj;

		GameManager _gameManager;
		public GameManager gameManager {
			get {
				if (_gameManager == null) _gameManager = FindObjectOfType<GameManager>();
				return _gameManager;
			}
		}

		public bool isInLobby => SceneManager.GetActiveScene().name == "Lobby";
		public bool isInGarage => SceneManager.GetActiveScene().name == "Garage";
		/// <summary>
		/// A scene that is one of the settings' maps.
		/// </summary>
		public bool isPlayLevel => GameData.s != null && GameData.s.settings != null && GameData.s.hasMap(SceneManager.GetActiveScene().name);

		/// <summary>
		/// The camera that follows the client's entity, looked up on first use.
		/// </summary>
		public CarCam carCam {
			get {
				PlayerEntity entity = hasClient ? client.curEntity : null;
				if (entity == null) return null;
				if (entity.carCam == null) entity.carCam = entity.tf.GetComponent<CarCam>();
				return entity.carCam;
			}
		}

		void Awake() {
			s = this;
			rankCount = 0;
		}

		void Update() {
			cFrame++;
		}

		public void setCursor(bool visible) {
			Cursor.visible = visible;
			Cursor.lockState = visible ? CursorLockMode.None : CursorLockMode.Locked;
		}

		public void setChosenCarNum(int carNum) {
			chosenCarNum = carNum;
			if (btn_garage_Arrow2.garageCar != null) btn_garage_Arrow2.ShowCar(carNum);
		}

		/// <summary>
		/// Editor map testing: the scene's test player becomes the local client.
		/// </summary>
		public void startTestPlayer() {
			inEditorTestMapMode = true;
			Player testPlayer = editorTestPlayerObj.GetComponentInChildren<Player>();
			string team = gameManager != null ? gameManager.singlePlayerTeam.ToString().ToLower() : "red";
			testPlayer.init(true, 1, 1, team, Mathf.Max(1, chosenCarNum), false);
		}

		// ------------------------------------------------------------------ players

		public void addOtherPlayer(Player player) {
			if (player != null && !otherPlayers.Contains(player)) otherPlayers.Add(player);
		}

		public void removeOtherPlayer(Player player) {
			otherPlayers.Remove(player);
		}

		/// <summary>
		/// The client first, then the other players, then local bots; destroyed players are left
		/// out.
		/// </summary>
		public IEnumerable<Player> getAllPlayers() {
			var all = new List<Player>();
			if (hasClient) all.Add(client);
			foreach (Player player in otherPlayers) {
				if (player != null && !all.Contains(player)) all.Add(player);
			}
			if (BotManager.s != null && BotManager.s.bots != null) {
				foreach (Player bot in BotManager.s.bots) {
					if (bot != null && !all.Contains(bot)) all.Add(bot);
				}
			}
			return all;
		}

		public IEnumerable<Player> getOtherHumanPlayers() {
			return otherPlayers.Where(player => player != null && !player.isBot).ToList();
		}

		public Player getPlayerWithNetworkId(int networkId) {
			return getAllPlayers().FirstOrDefault(player => player.networkId == networkId);
		}

		public Player getPlayerWithActorID(int actorId) {
			return getAllPlayers().FirstOrDefault(player => player.actorID == actorId);
		}

		/// <summary>
		/// Players on a team other than this player's; players without a team are nobody's enemy.
		/// </summary>
		public Player[] getTeamEnemies(Player player) {
			return getAllPlayers()
				.Where(other => other != player && !string.IsNullOrEmpty(other.teamName) && other.teamName != player.teamName)
				.ToArray();
		}

		// ------------------------------------------------------------------ rounds

		public void startGameState(GameState newState) {
			StartCoroutine(setGameState(newState));
		}

		/// <summary>
		/// Enters a state; the master also publishes it to the room (except the brief
		/// FlagCaptured and GoalWon states).
		/// </summary>
		public IEnumerator setGameState(GameState newState) {
			gameState = newState;
			gameActive = newState == GameState.Battle || newState == GameState.Racing;
			if (newState == GameState.Battle && GameData.s != null && GameData.s.settings.startBattleSnd != null) {
				Audio.Play(GameData.s.settings.startBattleSnd, sfxVol, 1f);
			}
			if (isMultiplayer && hasClient && client.netPlayer != null) {
				client.netPlayer.updateGameStateRoomProp(newState);
			}
			yield break;
		}

		/// <summary>
		/// Starts a round of battle: clears the winner and measures the bases apart, which scales
		/// the flag bonus.
		/// </summary>
		public void startFirstRound() {
			winningTeam = "";
			if (Base.red != null && Base.blue != null) {
				distBetweenBases = Vector3.Distance(Base.red.tf.position, Base.blue.tf.position);
			}
			startGameState(GameState.Battle);
			Zalritor.QA.GameEventRaiser.s?.RaiseRoundStarted();
		}

		/// <summary>
		/// Ends the round once: picks the winning team, saves the client's XP, then builds and
		/// shows the results, after which GameManager starts the next round.
		/// </summary>
		public void endRound() {
			if (gameState == GameState.Results) return;
			winningTeam = chooseWinningTeam();
			winningBase = winningTeam == "red" ? Base.red : winningTeam == "blue" ? Base.blue : null;
			if (winningBase != null) {
				Transform fireworks = winningBase.transform.Find("Fireworks");
				FinishBox box = fireworks != null ? fireworks.GetComponent<FinishBox>() : null;
				if (box != null) box.finish();
			}
			startGameState(GameState.Results);
			saveClientXP();
			GameManager gm = gameManager;
			if (gm == null) return;
			gm.sortThePlayerList();
			gm.doShowResults("");
		}

		/// <summary>
		/// Soccar is won on goals. Otherwise flags decide, and kills break a tie in flags. Equal
		/// scores give "" (a tie).
		/// </summary>
		string chooseWinningTeam() {
			int red, blue;
			if (GameData.s != null && GameData.s.settings.isSoccarGame) {
				red = teamRedGoals;
				blue = teamBlueGoals;
			} else {
				red = teamRedFlags;
				blue = teamBlueFlags;
				if (red == blue) {
					red = teamRedKills;
					blue = teamBlueKills;
				}
			}
			return red > blue ? "red" : blue > red ? "blue" : "";
		}

		/// <summary>
		/// Clears the round: result rows, every player's battle counters, team scores, flags and
		/// the client's position. The master restarts the clock; every client restarts its
		/// countdown, which starts the round.
		/// </summary>
		public void beginNextRound() {
			winningTeam = "";
			winningBase = null;
			GameManager gm = gameManager;
			if (gm != null) gm.ResetRoundResultRoster();
			if (gm != null && NetworkSession.Room != null) {
				gm.resetAllPlayerBattleProps();
			} else {
				// Without a room there are no player properties to reset, only the counters.
				foreach (Player player in getAllPlayers()) {
					player.resetXPearned();
					player.killsWon = player.deathsDone = player.flagsWon = player.goalsWon = 0;
					player.savedClientXP = false;
				}
			}
			resetMatchScores();
			if (FlagManager.s != null) FlagManager.s.resetFlags();
			if (hasClient && client.curEntity != null) client.curEntity.revive();

			if (gm == null || isSinglePlayer || NetworkSession.Room == null) {
				startFirstRound();
				return;
			}
			if (NetworkSession.IsMasterClient) {
				beganTimeLeft = Application.isEditor ? GameData.s.settings.editorTimePerRound : GameData.s.settings.totalTimePerRound;
				curTimeLeft = beganTimeLeft;
				startTime = MatchClockNow;
				NetworkSession.Room.CustomProperties["curTimeLeft"] = curTimeLeft;
				NetworkSession.Room.SetCustomProperties(NetworkSession.Room.CustomProperties);
			}
			gm.StartCoroutine("startCountdown");
		}

		public void resetMatchScores() {
			teamRedKills = teamBlueKills = 0;
			teamRedGoals = teamBlueGoals = 0;
			teamRedFlags = teamBlueFlags = 0;
			updateTeamStats();
		}

		/// <summary>
		/// The master is the authority for team scores: it publishes them as room properties,
		/// which joining clients read.
		/// </summary>
		public void updateTeamStats() {
			GameManager gm = gameManager;
			if (gm == null || NetworkSession.Room == null || !NetworkSession.IsMasterClient) return;
			gm.setMyRoomProp("redKills", teamRedKills);
			gm.setMyRoomProp("blueKills", teamBlueKills);
			gm.setMyRoomProp("redFlags", teamRedFlags);
			gm.setMyRoomProp("blueFlags", teamBlueFlags);
			if (GameData.s != null && GameData.s.settings.isSoccarGame) {
				gm.setMyRoomProp("redGoals", teamRedGoals);
				gm.setMyRoomProp("blueGoals", teamBlueGoals);
			}
		}

		public void addTeamKill(TeamName team) {
			if (team == TeamName.Red) teamRedKills++;
			else teamBlueKills++;
			updateTeamStats();
		}

		/// <summary>
		/// Counts and announces a goal. Play goes on: the ball itself waits on its spot until its
		/// goal round resets (single player's goal pause is SoccarBall's).
		/// </summary>
		public void addTeamGoal(TeamName team, Player scorer = null) {
			if (team == TeamName.Red) teamRedGoals++;
			else teamBlueGoals++;
			updateTeamStats();
			inform((scorer != null ? scorer.nickname : team.ToString() + " team") + " scored a goal!", 3f);
		}

		/// <summary>
		/// The capturer's team scores the flag it carried home: the capturer is credited, and the
		/// carried flag (or both, when captures drop both flags) goes back to its base. The master
		/// clears the carried flag's owner in the room.
		/// </summary>
		public void flagCaptured(PlayerEntity winnerEntity) {
			if (winnerEntity == null || winnerEntity.player == null) return;
			Player winner = winnerEntity.player;
			winner.flagsWon++;
			Flag flag = winnerEntity.flagAttached;
			if (flag == null && FlagManager.s != null) flag = FlagManager.s.getFlagNamed(winner.enemyTeamName);
			if (flagCapturesDropBothFlags && FlagManager.s != null) FlagManager.s.resetFlags();
			else if (flag != null) flag.returnToBase();
			if (flag != null && NetworkSession.Room != null && NetworkSession.IsMasterClient && gameManager != null) {
				gameManager.updateRoomPropFlagOwner(flag.teamNameTxt, null);
			}
		}

		// ------------------------------------------------------------------ XP

		/// <summary>
		/// Adds what the client earned this round (doubled on the winning team, plus any race rank
		/// points) to its XP and saves it, once per round.
		/// </summary>
		public void saveClientXP() {
			if (!hasClient || client.savedClientXP) return;
			client.savedClientXP = true;
			int earned = client.getXPearned();
			if (winningTeam.Length > 0 && client.teamName == winningTeam) earned *= 2;
			if (client.drivingCar != null && gameManager != null) earned += gameManager.getMyRankPointsEarned(client.drivingCar.rankWon);
			phpLogin.curKills += client.killsWon;
			phpLogin.curDeaths += client.deathsDone;
			phpLogin.curFlagsCaptured += client.flagsWon;
			updateAndSaveClientXP(phpLogin.curXP + earned, null);
		}

		/// <summary>
		/// Sets the player's XP and posts it (with kills, deaths and flags) to playerUpdate.php;
		/// savingData is set while the post is in flight. onSaved runs when the post has finished.
		/// </summary>
		public void updateAndSaveClientXP(int newXP, Action onSaved) {
			phpLogin.curXP = newXP;
			phpLogin.updateXPstats();
			if (!phpLogin.logged || string.IsNullOrEmpty(phpLogin.URL_playerUpdate)) {
				onSaved?.Invoke();
				return;
			}
			StartCoroutine(postPlayerUpdate(onSaved));
		}

		IEnumerator postPlayerUpdate(Action onSaved) {
			savingData = true;
			WWWForm form = new WWWForm();
			form.AddField("formLogin", phpLogin.formLogin.Length > 0 ? phpLogin.formLogin : phpLogin.loggedWithIP);
			form.AddField("xp", phpLogin.curXP);
			form.AddField("kills", phpLogin.curKills);
			form.AddField("deaths", phpLogin.curDeaths);
			form.AddField("flagsCaptured", phpLogin.curFlagsCaptured);
			form.AddField("gameVersion", displayVersion);
			if (StagedMatchResult.HasStaged) {
				form.AddField("matchId", StagedMatchResult.MatchId);
				form.AddField("xpDelta", StagedMatchResult.XpDelta);
				StagedMatchResult.Clear();
			}
			UnityWebRequest www = UnityWebRequest.Post(phpLogin.URL_playerUpdate, form);
			yield return www.SendWebRequest();
			savingData = false;
			if (www.hasError()) print("saveClientXP: www.error=" + www.error);
			else print("saveClientXP: " + www.text());
			www.Dispose();
			onSaved?.Invoke();
		}

		// ------------------------------------------------------------------ messages

		Coroutine informRoutine, informBottomRoutine;

		public void inform(string msg, float duration = 3f) {
			print("inform: " + msg);
			if (CanvasGame.s == null) return;
			if (informRoutine != null) StopCoroutine(informRoutine);
			informRoutine = StartCoroutine(showFor(CanvasGame.s.tInform, msg, duration));
		}

		public void informBottom(string msg, float duration) {
			print("informBottom: " + msg);
			if (CanvasGame.s == null) return;
			if (informBottomRoutine != null) StopCoroutine(informBottomRoutine);
			informBottomRoutine = StartCoroutine(showFor(CanvasGame.s.tInformBottom, msg, duration));
		}

		IEnumerator showFor(Text text, string msg, float duration) {
			if (text == null) yield break;
			text.text = msg;
			yield return new WaitForSeconds(duration);
			if (text != null && text.text == msg) text.text = "";
		}

		/// <summary>
		/// Floats the damage taken (scaled by dmgDisplayCoef) at the hit point for two seconds.
		/// </summary>
		public void informDmg(float dmg, Vector3 pos, Vector3 velocity) {
			GameObject prefab = GameData.s != null ? GameData.s.settings.dmgTxtPrefab : null;
			if (prefab == null) return;
			GameObject obj = Instantiate(prefab, pos, Quaternion.identity);
			Text text = obj.GetComponentInChildren<Text>();
			if (text != null) text.text = Mathf.RoundToInt(Mathf.Abs(dmg) * GameData.s.settings.dmgDisplayCoef).ToString();
			Rigidbody body = obj.GetComponent<Rigidbody>();
			if (body != null) body.linearVelocity = velocity;
			Destroy(obj, 2f);
		}
	}
}
