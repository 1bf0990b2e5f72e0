/*
 * Provides developer cheats for a running match. In the editor, Update reads modifier-key chords
 * each frame and calls public methods that damage, move or reconfigure the local player's entity,
 * toggle bots, end the round or open the admin console. It also applies the forceLag, targetFPS
 * and infiniTurbo settings every editor frame. Most ...Cheat methods return anonymous objects
 * carrying an ok flag, an action name and either a reason or result data, so a caller can drive
 * bot matches, network spawns and peer pings and read back state. Shared state is the static s
 * instance, the cached BotManager and the public toggle flags.
 */
using UnityEngine;
using System.Collections.Generic;
using Zalritor.Net;
using Zalritor.AI;

namespace Zalritor {
    public class GameEditor : MonoBehaviour {

        /// <summary>
        /// Set in Awake even in builds where the component then disables itself, so the public
        /// cheat methods stay reachable through it while Update no longer runs.
        /// </summary>
        public static GameEditor s;

        public int editorTestMapID;

        /// <summary>
        /// While true, the local entity's turbo burn rate is overwritten with zero every editor
        /// frame; turning it off does not restore the previous rate.
        /// </summary>
        [Tooltip("Shift-T")]
        public bool infiniTurbo;

        /// <summary>
        /// Starts true, so the first ToggleBots call hides the bots.
        /// </summary>
        private bool botsEnabled = true;

        private BotManager botManager;
        /// <summary>
        /// Latches to true after the first MaxUpgrades that gets past its null checks and is never
        /// cleared, so that cheat works once per component lifetime.
        /// </summary>
        private bool maxUpgrades;

        public bool debugGuns;
        public bool dbResultsScreen;
        /// <summary>
        /// Zero or negative leaves Application.targetFrameRate untouched; a positive value is
        /// applied, and is written only when it differs from the current setting.
        /// </summary>
        public int targetFPS;
        /// <summary>
        /// Number of square-root calls spent each editor frame to slow the frame down; zero or less
        /// turns it off.
        /// </summary>
        public int forceLag;

        /// <summary>
        /// NonSerialized keeps these out of the inspector and scene data, so each run starts with
        /// both false.
        /// </summary>
        [System.NonSerialized] public bool disableBotShooting;
        [System.NonSerialized] public bool pretendSlowFPS;

        void Awake() {
            s = this;

            // Builds whose product name contains TEST keep the component enabled, but Update still
            // exits on its editor check there, so hotkeys only work in the editor.
            if (!Application.isEditor && !Application.productName.Contains("TEST"))
                enabled = false;
        }

        void Start() {
            // Can stay null if no BotManager exists yet; the spawn and state cheats repeat the
            // search on demand, while ToggleBots and KillAllBots just return.
            botManager = FindObjectOfType<BotManager>();
        }

        void Update() {
            if (!Application.isEditor)
                return;

            if (infiniTurbo && Game.s.client != null && Game.s.client.curEntity != null) {
                Game.s.client.curEntity.turboJuiceBurnRate = 0f;
            }

            if(forceLag > 0)
            {
                db.benchStart();
                // The square roots are discarded; the loop only spends time between the benchmark
                // calls.
                for(int i = 0; i < forceLag; i++)
                {
                    Mathf.Sqrt(i);
                }
                db.benchStop("");
            }

            if(targetFPS > 0)
            {
                if(Application.targetFrameRate != targetFPS){ Application.targetFrameRate = targetFPS; }
            }

            // Checked after the turbo, lag and frame-rate settings so those keep applying while
            // the chat box has focus, but no hotkey fires from typed chat text.
            if (Game.s.isChatFocused)
                return;

            // Modifiers are read as held keys, so either side's Shift or Alt counts; K, L, I, B,
            // Q, G and C accept Shift or Alt, H needs Alt, and F, T and M need Shift.
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            bool shiftOrAlt = shift || alt;


            if (Input.GetKeyDown(KeyCode.K) && shiftOrAlt)
                KillClient();

            if (Input.GetKeyDown(KeyCode.L) && shiftOrAlt)
                ToggleClientKinematic();

            if (Input.GetKeyDown(KeyCode.H) && alt)
                HurtClient();

            if (Input.GetKeyDown(KeyCode.I) && shiftOrAlt)
                MakeClientInvincible();

            if (Input.GetKeyDown(KeyCode.B) && shiftOrAlt)
                ToggleBots();

            if (Input.GetKeyDown(KeyCode.F) && shift)
                TogglePretendSlowFPS();

            // X has no modifier check, so pressing it on its own toggles bot shooting.
            if (Input.GetKeyDown(KeyCode.X))
                ToggleBotShooting();

            if (Input.GetKeyDown(KeyCode.Q) && shiftOrAlt)
                ForceEndRound();

            if (Input.GetKeyDown(KeyCode.G) && shiftOrAlt)
                GrabEnemyFlag();

            if (Input.GetKeyDown(KeyCode.T) && shift)
                ToggleInfiniTurbo();

            if (Input.GetKeyDown(KeyCode.M) && shift)
                MaxUpgrades();

            // Skipped when Left Ctrl and Shift are both held, so Ctrl+Shift+C reaches only
            // ClearConsole; Ctrl+Alt+C still toggles the console.
            if (Input.GetKeyDown(KeyCode.C) && shiftOrAlt && !(Input.GetKey(KeyCode.LeftControl) && shift))
                ToggleConsole();

            if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.C) && shift)
                ClearConsole();
        }

        public void KillClient() {
            // Each client cheat returns silently unless Game.s, the local client and its current
            // entity all exist.
            if (Game.s == null || Game.s.client == null || Game.s.client.curEntity == null)
                return;
            // Subtracts a flat 100 health with no injury cause.
            Game.s.client.curEntity.addHealth(-100f, PlayerEntity.InjuryCause.None);
        }

        public void ToggleClientKinematic() {
            if (Game.s == null || Game.s.client == null || Game.s.client.curEntity == null)
                return;
            // Flips the rigidbody's isKinematic flag; a second press restores the previous
            // setting.
            Game.s.client.curEntity.rb.isKinematic = !Game.s.client.curEntity.rb.isKinematic;
        }

        public void HurtClient() {
            if (Game.s == null || Game.s.client == null || Game.s.client.curEntity == null)
                return;
            Game.s.client.curEntity.addHealth(-25f, PlayerEntity.InjuryCause.None);
        }

        public void MakeClientInvincible() {
            if (Game.s == null || Game.s.client == null || Game.s.client.curEntity == null)
                return;
            print("GameEditor: Invincible Client");
            // Sets armorCoef to zero; nothing in this class restores it.
            Game.s.client.curEntity.armorCoef = 0f;
        }

        public void ToggleBots() {
            if (botManager == null || botManager.bots == null)
                return;

            botsEnabled = !botsEnabled;
            print("GameEditor: botsEnabled=" + botsEnabled);
            // Every bot entity is activated or deactivated together, and the static BotManager.s,
            // not the cached botManager, receives the same flag.
            foreach (Player player in botManager.bots)
                player.curEntity.gameObject.SetActive(botsEnabled);
            BotManager.s.isActive = botsEnabled;
        }

        public void TogglePretendSlowFPS() {
            pretendSlowFPS = !pretendSlowFPS;
            print("pretendSlowFPS: " + pretendSlowFPS);
        }

        public void ToggleBotShooting() {
            disableBotShooting = !disableBotShooting;
            print("disableBotShooting: " + disableBotShooting);
        }

        public void ForceEndRound() {
            if (Game.s == null || Game.s.gameManager == null)
                return;

            print("GameEditor: Force End-Round");
            // Time left is zeroed before endRound runs, and masterClientIsReady is cleared only
            // after it returns.
            Game.s.curTimeLeft = 0d;
            Game.s.endRound();
            Game.s.gameManager.masterClientIsReady = false;
        }

        public void GrabEnemyFlag() {
            if (Game.s == null || Game.s.client == null || Game.s.client.curEntity == null)
                return;
            if (FlagManager.s == null)
                return;
            // Any enemyTeamName other than "blue" selects the red flag.
            Game.s.client.curEntity.grabFlag(Game.s.client.enemyTeamName == "blue" ? FlagManager.s.flagBlue : FlagManager.s.flagRed);
        }

        public void ToggleInfiniTurbo() {
            infiniTurbo = !infiniTurbo;
        }

        public void MaxUpgrades() {
            if (Game.s == null || Game.s.client == null || Game.s.client.curEntity == null)
                return;
            if (GameData.s == null)
                return;

            if (!maxUpgrades) {
                maxUpgrades = true;

                int maxUpgradeLvl = GameData.s.settings.maxUpgradeLevelPerStat;
                // Seven entries, each set to the settings' per-stat maximum level.
                Game.s.client.curEntity.assignUpgrades(new int[] {
                    maxUpgradeLvl,
                    maxUpgradeLvl,
                    maxUpgradeLvl,
                    maxUpgradeLvl,
                    maxUpgradeLvl,
                    maxUpgradeLvl,
                    maxUpgradeLvl
                });

                print("EDITOR: Maximized Upgrades");
            }
        }

        public void ToggleConsole() {
            if (Admin.s == null)
                return;
            print("GameEditor: Toggle Console");
            Admin.s.toggleConsole();
        }

        public void ClearConsole() {
            if (Admin.s == null)
                return;
            print("GameEditor: Clear Console");
            Admin.s.clearConsole();
        }

        public void TeleportToEnemyBase() {
            if (Game.s == null || Game.s.client == null || Game.s.client.curEntity == null)
                return;
            if (FlagManager.s == null)
                return;

            // Same team-to-flag choice as GrabEnemyFlag; a missing flag aborts without moving the
            // entity.
            Flag enemyFlag = Game.s.client.enemyTeamName == "blue" ? FlagManager.s.flagBlue : FlagManager.s.flagRed;
            if (enemyFlag == null)
                return;

            // Only the transform position is written, so rotation and the rigidbody's velocity
            // carry over.
            Game.s.client.curEntity.transform.position = enemyFlag.transform.position;
            print("GameEditor: Teleported client to enemy base");
        }

        public void KillAllBots() {
            if (botManager == null || botManager.bots == null)
                return;
            foreach (Player bot in botManager.bots) {
                if (bot != null && bot.curEntity != null)
                    bot.curEntity.addHealth(-9999f, PlayerEntity.InjuryCause.None);
            }
            print("GameEditor: Killed all bots");
        }

        public object SpawnNetworkBotCheat() {
            if (Game.s == null || Game.s.gameManager == null)
                return new { ok = false, reason = "no-game" };
            if (!NetworkSession.InRoom)
                return new { ok = false, reason = "not-in-room" };

            GameObject playerPrefab = Game.s.gameManager.playerPrefab;
            if (playerPrefab == null)
                return new { ok = false, reason = "no-player-prefab" };

            Vector3 pos;
            Quaternion rot;
            if (Game.s.client != null && Game.s.client.curEntity != null) {
                var tf = Game.s.client.curEntity.tf;
                // Places the spawn 8 units to the client's right and 2 up; a client at the origin
                // facing along +Z gets (8, 2, 0). Without a client it falls back to the red spawn,
                // then to (0, 5, 0).
                pos = tf.position + tf.right * 8f + Vector3.up * 2f;
                rot = tf.rotation;
            } else if (botManager != null && botManager.redSpawnTF != null) {
                pos = botManager.redSpawnTF.position;
                rot = botManager.redSpawnTF.rotation;
            } else {
                pos = Vector3.up * 5f;
                rot = Quaternion.identity;
            }

            // Spawns by prefab name with group 0; a null result is still reported as ok=true with
            // a null instanceName.
            GameObject instance = NetworkSession.Instantiate(playerPrefab.name, pos, rot, 0);
            print("GameEditor: SpawnNetworkBotCheat instantiated " + playerPrefab.name);
            return new {
                ok = true,
                action = "spawnNetworkBot",
                prefab = playerPrefab.name,
                instanceName = instance != null ? instance.name : null,
                position = new { x = pos.x, y = pos.y, z = pos.z }
            };
        }

        public object SpawnBotDeathmatchCheat() {
            // Looks up the BotManager again in case Start ran before one existed.
            if (botManager == null) botManager = GameObject.FindObjectOfType<BotManager>();
            if (botManager == null) return new { ok = false, action = "spawnBotDeathmatch", reason = "no-botmanager" };

            // Keep the simulation ticking when the window is unfocused.
            Application.runInBackground = true;

            // Use forceCarChoiceNum when set; default to 1.
            int carChoice = (botManager.forceCarChoiceNum > 0) ? botManager.forceCarChoiceNum : 1;
            // spawnDeathmatchPair does the actual spawning; this method only prepares the app and
            // game state around it.
            botManager.spawnDeathmatchPair(carChoice);

            // Force the game into Battle state so the bots actually act, and notify subscribers.
            if (Game.s != null && Game.s.gameState != GameState.Battle) {
                // The state and the round-started event change only on a transition into Battle,
                // so a repeat call while already in Battle spawns more bots without raising the
                // event again.
                Game.s.gameState = GameState.Battle;
                Game.s.gameActive = true;
                Game.s.paused = false;
                global::Zalritor.QA.GameEventRaiser.s?.RaiseRoundStarted();
                print("GameEditor: forced Game.gameState=Battle + gameActive=true for headless deathmatch");
            }

            // Counts the whole bots list, which includes any bots spawned earlier, not only this
            // pair.
            int count = botManager.bots != null ? botManager.bots.Count : 0;
            print("GameEditor: SpawnBotDeathmatchCheat spawned pair, bots=" + count);
            return new {
                ok = true,
                action = "spawnBotDeathmatch",
                botsSpawned = count
            };
        }

        public object SpawnBotTeamMatchCheat(int perTeam = 2) {
            if (botManager == null) botManager = GameObject.FindObjectOfType<BotManager>();
            if (botManager == null) return new { ok = false, action = "spawnBotTeamMatch", reason = "no-botmanager" };
            Application.runInBackground = true;
            int carChoice = (botManager.forceCarChoiceNum > 0) ? botManager.forceCarChoiceNum : 1;
            // perTeam goes straight to spawnTeamMatch; the car choice and Battle forcing mirror
            // SpawnBotDeathmatchCheat.
            botManager.spawnTeamMatch(perTeam, carChoice);
            if (Game.s != null && Game.s.gameState != GameState.Battle) {
                Game.s.gameState = GameState.Battle;
                Game.s.gameActive = true;
                Game.s.paused = false;
                global::Zalritor.QA.GameEventRaiser.s?.RaiseRoundStarted();
                print("GameEditor: forced Game.gameState=Battle + gameActive=true for headless team match");
            }
            int count = botManager.bots != null ? botManager.bots.Count : 0;
            print("GameEditor: SpawnBotTeamMatchCheat spawned " + count + " bots (" + perTeam + " per team)");
            return new { ok = true, action = "spawnBotTeamMatch", botsSpawned = count, perTeam = perTeam };
        }

        // Full team match: 4 bots per team.
        public object SpawnBotTeamMatchFullCheat() {
            return SpawnBotTeamMatchCheat(4);
        }

        public object StartAgentMatchCheat() {
            // The four agent-match cheats only delegate to AgentMatchDirector and return its
            // result unchanged.
            return AgentMatchDirector.StartMatch();
        }

        public object BeginAgentMatchCheat() {
            return AgentMatchDirector.BeginMatch();
        }

        public object StopAgentMatchCheat() {
            // Passes the string "cheat" to Stop.
            return AgentMatchDirector.Stop("cheat");
        }

        public object GetAgentMatchStateCheat() {
            return AgentMatchDirector.State();
        }

        // Spawns a dummy target plus the given number of attacker bots and forces the Battle state.
        public object SpawnBotsVsDummyCheat(int attackers = 4) {
            if (botManager == null) botManager = GameObject.FindObjectOfType<BotManager>();
            if (botManager == null) return new { ok = false, action = "spawnBotsVsDummy", reason = "no-botmanager" };
            Application.runInBackground = true;
            int carChoice = (botManager.forceCarChoiceNum > 0) ? botManager.forceCarChoiceNum : 1;
            botManager.spawnBotsVsDummy(attackers, carChoice);
            // Same Battle forcing as the other spawn cheats, but without a log line.
            if (Game.s != null && Game.s.gameState != GameState.Battle) {
                Game.s.gameState = GameState.Battle;
                Game.s.gameActive = true;
                Game.s.paused = false;
                global::Zalritor.QA.GameEventRaiser.s?.RaiseRoundStarted();
            }
            int count = botManager.bots != null ? botManager.bots.Count : 0;
            print("GameEditor: SpawnBotsVsDummyCheat spawned dummy + " + attackers + " attackers, total=" + count);
            return new { ok = true, action = "spawnBotsVsDummy", botsSpawned = count, attackers = attackers };
        }

        // Dumps the current state of active bots for QA/diagnostics.
        public object GetBotStateCheat() {
            if (botManager == null) botManager = GameObject.FindObjectOfType<BotManager>();
            // Fails when either the manager or its bots list is missing; an empty list still
            // returns ok with no bots.
            if (botManager == null || botManager.bots == null) return new { ok = false, action = "getBotState", reason = "no-bots" };
            var list = new System.Collections.Generic.List<object>();
            foreach (var player in botManager.bots) {
                // Null players and players without a current entity are skipped, so botCount can
                // be lower than bots.Count.
                if (player == null) continue;
                var ent = player.curEntity;
                if (ent == null) continue;
                var brain = ent.botBrain;
                var gun = ent.gun;
                // Exact type comparison, so a subclass of mgCar gets null here and reports zero
                // throttle and steer.
                var car = ent.GetType() == typeof(mgCar) ? ent as mgCar : null;
                Vector3 pos = ent.tf != null ? ent.tf.position : Vector3.zero;
                float spd = ent.rb != null ? ent.rb.linearVelocity.magnitude : 0f;
                var target = brain != null ? brain.target : null;
                string targetNick = target != null && target.player != null ? target.player.nickname : null;
                // -1 marks a missing target or a target without a transform, and the same sentinel
                // marks missing data in the other distance and frame fields.
                float dist = target != null && target.tf != null ? Vector3.Distance(pos, target.tf.position) : -1f;
                int enemyCount = -1;
                // -1 means getTeamEnemies returned null; -2 means it threw, and the exception is
                // swallowed so one bot cannot abort the whole dump.
                try { var enemies = player.getTeamEnemies(); enemyCount = enemies != null ? enemies.Count : -1; } catch { enemyCount = -2; }
                list.Add(new {
                    nickname = player.nickname,
                    teamName = player.teamName,
                    teamNameEnum = player.teamNameEnum.ToString(),
                    isAlive = ent.isAlive,
                    enemiesSeen = enemyCount,
                    pos = new { x = pos.x, y = pos.y, z = pos.z },
                    speed = spd,
                    target = targetNick,
                    distToTarget = dist,
                    intent = brain != null ? brain.intent.ToString() : "None",
                    mode = brain != null ? brain.intentMode.ToString() : "None",
                    strategy = brain != null ? brain.StrategyName : "None",
                    driveOverride = brain != null && brain.HasDriveOverride,
                    distToBotTarget = brain != null && ent.tf != null ? Vector3.Distance(ent.tf.position, brain.botTargetPos) : -1f,
                    cFrame = brain != null ? brain.cFrame : -1,
                    stuckframes = brain != null ? brain.cStuckframes : -1,
                    hasNavMesh = brain != null && brain.hasNavMeshFollower,
                    isFiring = gun != null && gun.isFiring,
                    canHit = gun != null && gun.botCanHitTarget,
                    bellyShotActive = brain != null && brain.bellyShotActive,
                    carThrottle = car != null ? car.throttle : 0f,
                    carSteer = car != null ? car.steer : 0f
                });
            }
            // Reports "no-game" instead of a state name when Game.s is missing.
            string gameState = Game.s != null ? Game.s.gameState.ToString() : "no-game";
            return new {
                ok = true,
                action = "getBotState",
                botCount = list.Count,
                gameState = gameState,
                isActive = botManager.isActive,
                enabled = botManager.enabled,
                timeScale = Time.timeScale,
                gameActive = Game.s != null && Game.s.gameActive,
                bots = list
            };
        }

        public object PingPeerCheat() {
            if (!NetworkSession.InRoom)
                return new { ok = false, action = "pingPeer", reason = "not-in-room" };

            var receiver = global::Zalritor.Core.Net.PingPeerReceiver.FindActive();
            if (receiver == null)
                return new { ok = false, action = "pingPeer", reason = "no-receiver" };

            // TrySend supplies the sequence number; a false result is reported as
            // invalid-local-actor.
            if (!receiver.TrySend(out var seq))
                return new { ok = false, action = "pingPeer", reason = "invalid-local-actor" };

            // sentAtUtc is read after the send completes, formatted as a round-trip ISO 8601
            // string.
            return new {
                ok = true,
                action = "pingPeer",
                seq = seq,
                sentAtUtc = System.DateTime.UtcNow.ToString("o")
            };
        }

        public object GetPeerPingStateCheat() {
            var receiver = global::Zalritor.Core.Net.PingPeerReceiver.FindActive();
            if (receiver == null)
                return new { ok = false, action = "getPeerPingState", reason = "no-receiver" };

            // Refresh session-derived fields on each read so inRoom/lastSenderActorId
            // reflect the current NetworkSession state.
            receiver.RefreshSession();
            // Unlike the other cheats this result has no ok field; reason is null only while in a
            // room, and the receiver's counters are returned even outside one.
            return new {
                inRoom = NetworkSession.InRoom,
                action = "getPeerPingState",
                reason = NetworkSession.InRoom ? null : "not-in-room",
                lastReceivedSeq = receiver.LastReceivedSeq,
                lastSenderActorId = receiver.LastSenderActorId,
                receivedCount = receiver.ReceivedCount,
            };
        }
    }
}
