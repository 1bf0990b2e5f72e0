/*
 * Publishes the garage screen's state: the selected tank, credits, tank rows with lock
 * information, and each upgrade's level, cost, sale value and flags. Start disables the bridge
 * when React UI is off in builds or the active scene is suppressed. HandleCommand sends the five
 * commands to handlers. Each handler checks the payload, rounds indices, and calls Game,
 * btn_garage_Arrow2, the Go button or UpgradesUI. The page uses 0-based tank and upgrade indices,
 * while the game uses a 1-based car number and 1-based upgrade numbers.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.SceneManagement;

namespace Zalritor.UI
{
    /// <summary>
    /// Brarivia UI bridge for the garage (Garage scene) screen.
    /// Publishes phase="garage" with tank list and upgrade state.
    /// Dispatches commands: select-tank, buy-upgrade, sell-upgrade, garage-nav, garage-go.
    /// </summary>
    public class GarageUIBridge : UiBridgeBase
    {
        public static GarageUIBridge s;

        private const string PhaseGarage = "garage";

        /// <summary>Canvas root to hide when the ReactUI overlay is active (WebGL builds only).</summary>
        [Tooltip("Canvas root to hide when the ReactUI overlay is active (WebGL builds only).")]
        public Canvas legacyCanvas;

        protected override string SessionId => "tankoff-garage";

        protected override void Awake()
        {
            s = this;
            base.Awake();
        }

        private void Start()
        {
            if (!Application.isEditor && !ReactUiSystem.EnabledInBuilds)
            {
                enabled = false;
                return;
            }

            // A suppressed scene keeps the bridge disabled even when React UI is enabled.
            if (ReactUiSystem.IsSceneSuppressed(SceneManager.GetActiveScene().name))
            {
                enabled = false;
                return;
            }

            Transport = WebGLPageTransport.s;
            PublishNow();
        }

        protected override void PublishFrame()
        {
            PublishGarage();
        }

        // ------------------------------------------------------------------ //
        //  Garage card — publishes the full state every frame.
        // ------------------------------------------------------------------ //

        private void PublishGarage()
        {
            if (Transport == null) { return; }

            BeginFrame();

            Stage("phase", EscapeJson(PhaseGarage));
            Stage("garage.phase", EscapeJson(PhaseGarage));

            // For example, car number 3 is published as index 2.
            var chosenNum = Game.chosenCarNum - 1; // the page's 0-based index of the game's 1-based car number
            var bucks = phpLogin.curMotorBucks;
            // The game settings are null when GameData is absent.
            var settings = GameData.s != null ? GameData.s.settings : null;
            // Without settings, carCount is 0 and maxUp falls back to 5.
            var carCount = settings != null && settings.carPrefabs != null ? settings.carPrefabs.Length : 0;
            var maxUp = settings != null ? settings.maxUpgradeLevelPerStat : 5;

            Stage("garage.selectedTank", chosenNum.ToString());
            Stage("garage.credits", bucks.ToString());
            const bool classicBot = false;
            var rows = QA.GarageTankRows.Build(
                carCount,
                settings != null ? settings.reqLevelCars : null,
                settings != null ? settings.reqRankCars : null,
                settings != null ? settings.demoUnlockVehicleLevelLimit : 0,
                Game.curRank,
                Game.curPlayerLevel,
                Game.login,
                chosenNum,
                classicBot);
            Stage("garage.tanks", QA.GarageTankRows.ToJsonArray(rows));

            // The locked flag comes from btn_garage_Arrow2, not from the rows. lockMessage is
            // taken from the row whose Index matches chosenNum, and stays "" if no row matches.
            var locked = btn_garage_Arrow2.curChoiceLocked;
            var lockMessage = "";
            for (var i = 0; i < rows.Count; i++)
            {
                if (rows[i].Index != chosenNum) { continue; }
                lockMessage = rows[i].LockMessage;
                break;
            }
            Stage("garage.locked",      locked ? "true" : "false");
            Stage("garage.lockMessage", EscapeJson(lockMessage));

            var totalUpg = Game.totalUpgrades;
            var ups = new System.Collections.Generic.List<string>(totalUpg);
            // Upgrade numbers run from 1 to totalUpgrades for getUpgradePref, but each one is
            // published as index u - 1.
            for (int u = 1; u <= totalUpg; u++)
            {
                var curLvl  = phpLogin.getUpgradePref(Game.chosenCarNum, u);
                // cost is the price of the next level and sale is the price of the level below.
                // For example, at level 2 cost is costForUpgrade(2) and sale is costForUpgrade(1),
                // which is what the last level bought cost.
                var cost    = Game.costForUpgrade(curLvl);
                var sale    = curLvl > 0 ? Game.costForUpgrade(curLvl - 1) : 0;
                // For example, with maxUp 5 and level 5, maxed is true and canBuy is false no
                // matter how many bucks there are.
                var maxed   = curLvl >= maxUp;
                var canBuy  = bucks >= cost && !maxed;
                var canSell = curLvl > 0;
                // The JSON is built by hand. Every value is a number or a boolean, so nothing
                // needs escaping.
                ups.Add(
                    "{" +
                    $"\"index\":{u - 1}," +
                    $"\"level\":{curLvl}," +
                    $"\"cost\":{cost}," +
                    $"\"sale\":{sale}," +
                    $"\"maxed\":{(maxed ? "true" : "false")}," +
                    $"\"canBuy\":{(canBuy ? "true" : "false")}," +
                    $"\"canSell\":{(canSell ? "true" : "false")}" +
                    "}"
                );
            }
            Stage("garage.upgrades", "[" + string.Join(",", ups) + "]");

            FlushFrame();
        }

        // ------------------------------------------------------------------ //
        //  Inbound commands
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Handles each inbound unity.ui.command / unity.ui.event.
        /// </summary>
        public void HandleCommand(string json)
        {
            try
            {
                var root = SimpleJson.Parse(json);
                if (root == null) { return; }

                var method = root.GetString("method");
                if (method != "unity.ui.command" && method != "unity.ui.event") { return; }

                var p   = root.GetObject("params");
                // A message with no params is dropped without a log entry.
                if (p == null) { return; }

                var cmd = p.GetString("command") ?? p.GetString("action");
                // The payload may be null; each handler that needs it checks for that.
                var payload = p.GetObject("payload");

                switch (cmd)
                {
                    case "select-tank":
                        OnSelectTank(payload);
                        break;

                    case "garage-nav":
                        OnGarageNav(payload);
                        break;

                    case "garage-go":
                        OnGarageGo();
                        break;

                    case "buy-upgrade":
                        OnBuyUpgrade(payload);
                        break;

                    case "sell-upgrade":
                        OnSellUpgrade(payload);
                        break;

                    default:
                        Debug.LogWarning("[GarageUIBridge] Unknown command: " + cmd);
                        break;
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[GarageUIBridge] HandleCommand error: " + e.Message);
            }
        }

        // ------------------------------------------------------------------ //
        //  Command handlers
        // ------------------------------------------------------------------ //

        private void OnSelectTank(SimpleJson payload)
        {
            if (payload == null) { return; }
            var idxF = payload.GetFloat("index");
            if (idxF == null) { return; }

            // For example, with 5 prefabs an index of 7.6 rounds to 8 and is clamped to 4, which
            // selects car number 5.
            var maxIdx = GameData.s != null ? GameData.s.settings.carPrefabs.Length - 1 : 0;
            var idx    = Mathf.Clamp(Mathf.RoundToInt(idxF.Value), 0, maxIdx);

            // When a Game exists it applies the change through setChosenCarNum. Otherwise only the
            // static number is set.
            if (Game.s != null)
                Game.s.setChosenCarNum(idx + 1);
            else
                Game.chosenCarNum = idx + 1;
        }

        private void OnGarageNav(SimpleJson payload)
        {
            var dirF = payload?.GetFloat("dir");
            if (dirF == null) { return; }
            // Only the sign of dir matters: 0 or more moves forward one car, and a negative value
            // moves back one.
            btn_garage_Arrow2.CycleCar(dirF.Value >= 0 ? 1 : -1);
        }

        private void OnGarageGo()
        {
            // Go is ignored while the current choice is locked. GarageNavCanvas is tried first,
            // then btn_garage_Go.
            if (btn_garage_Arrow2.curChoiceLocked) { return; }
            var nav = UnityEngine.Object.FindObjectOfType<GarageNavCanvas>();
            if (nav != null) { nav.OnGo(); return; }
            var legacy = UnityEngine.Object.FindObjectOfType<btn_garage_Go>();
            if (legacy != null) { legacy.DoGo(); }
        }

        private void OnBuyUpgrade(SimpleJson payload)
        {
            if (UpgradesUI.s == null || payload == null) { return; }
            var idxF = payload.GetFloat("index");
            if (idxF == null) { return; }
            // The page's index is rounded and passed on with no range check here.
            UpgradesUI.s.BuyUpgrade(Mathf.RoundToInt(idxF.Value));
        }

        private void OnSellUpgrade(SimpleJson payload)
        {
            if (UpgradesUI.s == null || payload == null) { return; }
            var idxF = payload.GetFloat("index");
            if (idxF == null) { return; }
            UpgradesUI.s.SellUpgrade(Mathf.RoundToInt(idxF.Value));
        }
    }
}
