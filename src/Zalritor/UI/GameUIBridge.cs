/*
 * Publishes the in-match HUD and the results screen to the page UI as key/value pairs. Each frame
 * is staged between BeginFrame and FlushFrame, and values are escaped with EscapeJson where they
 * are strings. EnsureInScene creates the bridge on demand. Start disables it in builds where
 * ReactUiSystem is off. Results rows come from GameManager's OnRoundResultsSet event, or are built
 * from sortedPlayerListResults the first time they are needed. ClearResults and SetResultsHeadline
 * change what the results phase shows. HandleCommand parses inbound JSON and acts only on the team
 * choice.
 */
using System;
using Zalritor.Core.Keys;
using Zalritor.Net;
using UnityEngine;

namespace Zalritor.UI
{
    /// <summary>
    /// Brarivia UI bridge for the in-match HUD and results screen.
    /// Publishes gameplay state under the "game." namespace + phase="game"/phase="results".
    /// Inbound: the team choice (choose-team {team}); other commands are logged as unknown.
    /// </summary>
    public class GameUIBridge : UiBridgeBase
    {
        public static GameUIBridge s;

        private const string PhaseGame = "game";
        private const string PhaseResults = "results";

        /// <summary>
        /// -1 means no ammo has been reported yet, so game.ammo is left out until SetAmmo passes 0
        /// or more.
        /// </summary>
        private int _ammo = -1;

        /// <summary>
        /// While this is true, the page gets phase "game" even when the game state is Results.
        /// SetResultsHeadline and new round results set it back to false.
        /// </summary>
        private bool _resultsCleared;
        private string _resultsRowsJson;
        private string _resultsHeadline;

        protected override string SessionId => "tankoff-game";

        public static void EnsureInScene()
        {
            // The second check uses Unity's bool conversion, so a destroyed bridge counts as
            // missing and a new one is created.
            if (s != null && s) { return; }
            if (!Application.isEditor && !ReactUiSystem.EnabledInBuilds) { return; }

            var go = new GameObject("BrariviaUIBridge");
            // A transport is added only when no live one exists. Start later takes whatever
            // WebGLPageTransport.s holds.
            if (WebGLPageTransport.s == null || !WebGLPageTransport.s) { go.AddComponent<WebGLPageTransport>(); }
            go.AddComponent<GameUIBridge>();
        }

        protected override void Awake()
        {
            s = this;
            base.Awake();
        }

        private void OnEnable()
        {
            // The listener is removed in OnDisable, so a disabled bridge ignores round results.
            GameManager.OnRoundResultsSet.AddListener(OnRoundResultsSet);
        }

        private void OnDisable()
        {
            GameManager.OnRoundResultsSet.RemoveListener(OnRoundResultsSet);
        }

        private void Start()
        {
            if (!Application.isEditor && !ReactUiSystem.EnabledInBuilds)
            {
                // The component disables itself, so no HUD state is published in these builds.
                enabled = false;
                return;
            }

            Transport = WebGLPageTransport.s;
            UwbDesktopUiHost.ShowMatchUi();
            PublishNow();
        }

        protected override void PublishFrame()
        {
            PublishGame();
        }

        /// <summary>Called by external systems (e.g. weapon firing) to update the ammo count.</summary>
        public void SetAmmo(int ammo)
        {
            _ammo = ammo;
        }

        /// <summary>Pulls ReactUI off the match results screen (intermission, queue, etc.).</summary>
        public void ClearResults()
        {
            _resultsCleared = true;
            _resultsRowsJson = null;
            _resultsHeadline = null;
            PublishNow();
        }

        public void SetResultsHeadline(string msg)
        {
            // A null message becomes "". StageResults treats an empty headline as unset, so
            // passing null or "" brings back the winner headline.
            _resultsHeadline = msg ?? "";
            _resultsCleared = false;
            PublishNow();
        }

        private void OnRoundResultsSet(NetworkProperties[] rows)
        {
            var g = Game.s;
            // Rows are cached only when there is no Game or the state is already Results.
            // Otherwise they are dropped, but a publish still happens.
            if (g == null || g.gameState == GameState.Results)
            {
                _resultsRowsJson = ResultsRows.ToJsonArray(rows);
            }

            _resultsCleared = false;
            PublishNow();
        }

        private void PublishGame()
        {
            if (Transport == null) { return; }
            var g = Game.s;
            if (g == null) { return; }

            BeginFrame();

            // For example, if the state is Results and ClearResults has been called, phase is
            // "game" and the results keys are sent empty.
            var showResults = g.gameState == GameState.Results && !_resultsCleared;
            var phase = showResults ? PhaseResults : PhaseGame;

            Stage("phase", EscapeJson(phase));
            Stage("game.phase", EscapeJson(phase));
            Stage("game.mode", EscapeJson(Game.arenaMode.ToString()));

            // Soccar games score goals; every other game scores kills.
            var isSoccar = GameData.s != null && GameData.s.settings != null && GameData.s.settings.isSoccarGame;
            Stage("game.isSoccar", isSoccar ? "true" : "false");
            Stage("game.teamRedScore", (isSoccar ? g.teamRedGoals : g.teamRedKills).ToString());
            Stage("game.teamBlueScore", (isSoccar ? g.teamBlueGoals : g.teamBlueKills).ToString());

            if (Game.arenaMode == ArenaMode.CaptureTheFlag)
            {
                Stage("game.teamRedFlags", g.teamRedFlags.ToString());
                Stage("game.teamBlueFlags", g.teamBlueFlags.ToString());
            }

            var client = g.hasClient ? g.client : null;
            Stage("game.myKills", (client != null ? client.killsWon : 0).ToString());

            float hp = 0f;
            if (client != null)
            {
                // The driven car's health takes priority over the entity's health. With neither
                // present, health is published as 0.
                if (client.drivingCar != null) { hp = client.drivingCar.health; }
                else if (client.curEntity != null) { hp = client.curEntity.health; }
            }
            Stage("game.health", Mathf.RoundToInt(hp).ToString());

            // compatibility: also publish flat score/health/elapsed
            Stage("score", (client != null ? client.killsWon : 0).ToString());
            Stage("health.current", Mathf.RoundToInt(hp).ToString());
            Stage("health.max", "100");
            // The time left is rounded and floored at 0, so 12.6 becomes 13 and -0.4 becomes 0.
            Stage("elapsed", Mathf.Max(0, Mathf.RoundToInt((float)g.curTimeLeft)).ToString());

            if (_ammo >= 0) { Stage("game.ammo", _ammo.ToString()); }

            Stage("game.timeLeft", Mathf.Max(0, Mathf.RoundToInt((float)g.curTimeLeft)).ToString());

            var showHudDiag = OnboardingState.ShouldShowHudDiagnostics;
            Stage("game.showHudDiagnostics", showHudDiag ? "true" : "false");
            Stage("game.showControlsLegend", OnboardingState.ShouldShowControlsOverlay ? "true" : "false");

            if (OnboardingState.ShouldShowControlsOverlay)
            {
                Stage("game.controlsHint", EscapeJson("WASD drive | Mouse aim | Click shoot | Esc pause"));
            }

            // Ping is sent only when HUD diagnostics are on and a room exists.
            if (showHudDiag && NetworkSession.Room != null)
            {
                Stage("game.ping", NetworkSession.GetPing().ToString());
            }

            Stage("player.xp", phpLogin.curXP.ToString());
            Stage("player.level", Game.curPlayerLevel.ToString());
            Stage("player.motorBucks", phpLogin.curMotorBucks.ToString());

            StageResults(g, showResults);

            FlushFrame();
        }

        private void StageResults(Game g, bool isResults)
        {
            var gm = GameManager.s;
            // Outside the results phase, every results key is still sent with an empty value, so
            // the page drops the previous round's data.
            if (!isResults || gm == null)
            {
                Stage("results.rows", "[]");
                Stage("results.headline", EscapeJson(""));
                Stage("results.subheadline", EscapeJson(""));
                Stage("results.countdown", "0");
                Stage("results.clientTeam", EscapeJson(""));
                return;
            }

            var winTeam = g.winningTeam ?? "";
            var headline = _resultsHeadline;
            // A custom headline wins. Otherwise winningTeam is compared without regard to case:
            // "Blue" gives "BLUE WINS", and any value other than blue or red, including "", gives
            // "TIE".
            if (string.IsNullOrEmpty(headline))
            {
                if (string.Equals(winTeam, "blue", StringComparison.OrdinalIgnoreCase)) { headline = "BLUE WINS"; }
                else if (string.Equals(winTeam, "red", StringComparison.OrdinalIgnoreCase)) { headline = "RED WINS"; }
                else { headline = "TIE"; }
            }

            var sub = "";
            // The subheadline appears only when there is no custom headline and winningTeam is not
            // empty. That includes a non-empty value that produced "TIE".
            if (string.IsNullOrEmpty(_resultsHeadline) && winTeam.Length > 0) { sub = "+X2 XP"; }

            if (_resultsRowsJson == null)
            {
                // Once built, the rows stay cached until ClearResults or a new OnRoundResultsSet
                // event replaces them.
                _resultsRowsJson = ResultsRows.ToJsonArray(gm.sortedPlayerListResults);
            }

            Stage("results.rows", _resultsRowsJson);
            Stage("results.headline", EscapeJson(headline));
            Stage("results.subheadline", EscapeJson(sub));
            Stage("results.countdown", Mathf.Max(0, g.countdownToNextRound).ToString());
            Stage("results.clientTeam", EscapeJson(g.hasClient && g.client != null ? (g.client.teamName ?? "") : ""));
        }

        // ------------------------------------------------------------------ //
        //  Inbound commands
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Handles a single inbound command or event JSON string from the React layer.
        /// </summary>
        public void HandleCommand(string json)
        {
            try
            {
                var root = SimpleJson.Parse(json);
                if (root == null) { return; }

                // Any other method is ignored without a log entry.
                var method = root.GetString("method");
                if (method != "unity.ui.command" && method != "unity.ui.event") { return; }

                var p = root.GetObject("params");
                // "command" is used before "action". If params is missing, cmd is null and the
                // default branch logs it as unknown.
                var cmd = p?.GetString("command") ?? p?.GetString("action");

                // Only the team choice is handled; every other command reaches the warning.
                switch (cmd)
                {
                    // The team may be null when the payload or its "team" field is missing. It is
                    // passed on unchanged.
                    case "choose-team": CanvasGame.s.chooseTeam(p.GetObject("payload")?.GetString("team")); break;
                    default:
                        Debug.LogWarning("[GameUIBridge] Unknown command: " + cmd);
                        break;
                }
            }
            catch (Exception e)
            {
                // Any exception, including one from chooseTeam, is logged and not rethrown.
                Debug.LogError("[GameUIBridge] HandleCommand error: " + e.Message);
            }
        }
    }
}
