/*
 * Runs a networked team match for the local client. Awake registers the instance as the singleton
 * and as a network callback target. Start either does single-player setup or runs connectToRoom,
 * which creates (host) or joins a room and waits for the room callback. OnJoinedRoom turns away
 * incompatible rooms, calls startGame and, through startChooseTeam, reaches startClient, which
 * publishes the local player's properties, spawns it and sets up the match clock. startCountdown
 * and RefreshNetworkState then poll once a second for the round clock and for inactivity. At round
 * end sortThePlayerList builds the result rows that showResults displays before the next round.
 * Room and player custom properties are the shared state, and the leave paths in this class all go
 * through LeaveRoom.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Zalritor.Core.Keys;
using Zalritor.Net;
using Zalritor.Net.Colyseus;
using Zalritor.UI;
using UnityEngine;


namespace Zalritor
{
    public class GameManager : NetworkBehaviour
    {
        /// <summary>
        /// Static event that sortThePlayerList invokes with the finished result rows. Because it is
        /// static, listeners can subscribe without holding a reference to the GameManager instance.
        /// </summary>
        public static  UnityEngine.Events.UnityEvent<NetworkProperties[]> OnRoundResultsSet = new UnityEngine.Events.UnityEvent<NetworkProperties[]>();
        /// <summary>
        /// startGame invokes this at its very end. That point is reached only in Arena mode,
        /// because every other play mode returns earlier.
        /// </summary>
        public UnityEngine.Events.UnityEvent OnGameStarted = new UnityEngine.Events.UnityEvent();
        public bool isRecording;
        /// <summary>
        /// Team for the non-network paths. doStart passes it to startClient for the editor test
        /// player, and assigns it directly in net-off or single-player Arena or Defend games
        /// outside editor test map mode.
        /// </summary>
        public TeamName singlePlayerTeam = TeamName.Red;
        public Transform spawnsParent;
        public Terrain spawnTerrain;
        /// <summary>
        /// Indexed with ClientData.chosenMapID - 1, so chosen map id 1 instantiates element 0.
        /// </summary>
        public GameObject[] mapManagers;
        public static Color clr_brightRed = new Color(1.0f, 0.4f, 0.4f);
        public static Color clr_brightBlue = new Color(0.4f, 0.4f, 1.0f);
        public GameObject playerPrefab;
        /// <summary>
        /// When true, startClient derives Game.chosenCarNum from the chosen team: "blue" gives 1
        /// and any other team gives 2.
        /// </summary>
        public bool assignEntityChoiceByTeamChoice;
        
        
        
        
        /// <summary>
        /// Played once, at the start of the three-second countdown in countdownToNextCarRound, at
        /// the volume set below.
        /// </summary>
        [SerializeField, Space(10)]
        private AudioClip sndCountGetReady;


        [SerializeField]
        private float sndCountGetReadyVol = 0.2f;

        /// <summary>
        /// "Kill" is the one type that informXPEarned shows without a prefix. Any other type is
        /// written in front of the XP amount.
        /// </summary>
        private string curInformType = "Kill";

        /// <summary>
        /// Cached from Game.s in doAwake, so it is null until Awake has run.
        /// </summary>
        internal Game g;
        /// <summary>
        /// Set in Awake. If more than one GameManager wakes up, the last one to do so is the one
        /// kept.
        /// </summary>
        public static GameManager s;
        /// <summary>
        /// Set once by LeaveRoom and never cleared in this class. Later LeaveRoom calls return at
        /// once, and OnJoinedRoom will not play a room that arrives after a leave has begun.
        /// </summary>
        [NonSerialized]
        public bool leavingRoom;
        /// <summary>
        /// Set by startClient to the local client's drivingCar right after the team is assigned.
        /// </summary>
        [NonSerialized]
        public mgCar car;
        /// <summary>
        /// Copied from BotManager.s in doStart. It may be null, and every use checks for that
        /// first.
        /// </summary>
        [NonSerialized]
        public BotManager botManager;

        /// <summary>
        /// Seconds without activity before the local logout countdown starts. The logout itself
        /// comes 10 s later, and other players are kicked at the same 190 s mark.
        /// </summary>
        internal float inactivityLogout = 180.0f;
        /// <summary>
        /// Whole seconds left before the inactivity logout, recomputed on each one-second tick of
        /// RefreshNetworkState.
        /// </summary>
        internal float logoutCountdown = 10.0f;

   
        /// <summary>
        /// The local player's custom property table, created by startClient. setMyCustomProp and
        /// resetMyBattleProps change entries in it and republish the whole table, so they rely on
        /// startClient having run first.
        /// </summary>
        internal NetworkProperties myProps;
        
        public int curInformXP;
        /// <summary>
        /// The last countdown value that was shown, so each second's warning appears once and
        /// LeaveRoom is reached once.
        /// </summary>
        internal float prevLogoutCountdown;
        internal double prevRankTime=999999;
        /// <summary>
        /// Live Player objects sorted by PlayerCompare. ResetRoundResultRoster sets it to null.
        /// </summary>
        internal Player[] sortedPlayerList = null;
        /// <summary>
        /// Index of the base position row read from the room. While both of these stay 0, startGame
        /// leaves the bases where the scene placed them.
        /// </summary>
        internal int basePosNum_red;
        internal int basePosNum_blue;
        /// <summary>
        /// Result rows built from the snapshots. It stays null until sortThePlayerList runs, and
        /// showResults logs an error if it is still null.
        /// </summary>
        internal NetworkProperties[] sortedPlayerListResults = null;
        internal int totalBots = 5;
        /// <summary>
        /// Static copy of g.winningTeam, taken when the player list is sorted.
        /// </summary>
        public static string winningTeam = "";
        /// <summary>
        /// Counts up in playerKilledEnemy and is never reset in this class.
        /// </summary>
        [NonSerialized]
        public int totalEnemiesKilled;


        [SerializeField] public Camera cam;


        /// <summary>
        /// Set by OnCreatedRoom and OnJoinedRoom and cleared by OnLeftRoom. The second loop of
        /// connectToRoom waits on it.
        /// </summary>
        private bool enteredRoom = false;
        public bool isShuttingDown = false;
        public string sceneName => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
        /// <summary>
        /// True from the start of connectToRoom until OnJoinedRoom gets past its early-return
        /// checks.
        /// </summary>
        internal bool attemptingRoomConnection = false;
        internal float attemptingRoomConnectionSecs;
        /// <summary>
        /// Seconds the first loop of connectToRoom keeps trying to obtain a room before it shows
        /// the failure text and leaves.
        /// </summary>
        internal float attemptingRoomConnectionTimeout = 20;
        private const string UnableToConnectText = "Unable to connect";
        /// <summary>
        /// Gates the round end in startCountdown. A non-master sets it only after reading a
        /// positive curTimeLeft, so the initial 0.0 the host writes into the room cannot end the
        /// round early.
        /// </summary>
        [NonSerialized]
        public bool masterClientIsReady;

        /// <summary>
        /// Time.time of the last accepted flag win. ClientWonFlag ignores wins that come within 5 s
        /// of it.
        /// </summary>
        private float timeOfPrevClientWonFlag;

        // Per-round result rows the UI reads, keyed by actor id.
        private readonly Dictionary<int, ResultPlayerSnapshot> resultPlayerSnapshots =
            new Dictionary<int, ResultPlayerSnapshot>();

        /// <summary>
        /// Records this Player's result values right now, so the round results keep them
        /// even after the player's battle props are reset or the player is destroyed.
        /// </summary>
        public void RememberPlayerForResults(Player player)
        {
            // Bots, missing players and non-positive actor ids are skipped, so the results roster
            // only ever holds human players with valid ids.
            if (player == null || player.isBot || player.actorID <= 0)
            {
                return;
            }


            // A remote player's networked result properties are read into its Player object first,
            // so the snapshot copies the latest published values. The local client's values are
            // already held locally.
            if (!player.isClient && player.netPlayer != null)
            {
                player.netPlayer.readBattleResultProps();
            }

            // Keyed by actor id, so a second call for the same actor overwrites the first one. A
            // snapshot stays here after its player is gone, until ResetRoundResultRoster clears
            // it.
            resultPlayerSnapshots[player.actorID] = ResultPlayerSnapshot.From(player);
        }
        /// <summary>
        /// Clears the snapshots and both sorted arrays. Until sortThePlayerList runs again,
        /// showResults will find null rows.
        /// </summary>
        public void ResetRoundResultRoster()
        {
            resultPlayerSnapshots.Clear();
            sortedPlayerListResults = null;
            sortedPlayerList = null;
        }


        public virtual void updateCarInfo(PlayerEntity _car)
        {
            
            
        }
        public void playerKilledEnemy(Player enemyKilled)
        {
            // Only the counter changes. The killed player is not used.
            totalEnemiesKilled++;
            
        }

        /// <summary>
        /// Shows the team picker only to the first player in a room where no game has started.
        /// Every other player is placed automatically.
        /// </summary>
        void startChooseTeam()
        {
            // Turns the cursor on so the team picker can be used.
            Game.s.setCursor(true);

            print("NetworkSession.Room.PlayerCount=" + NetworkSession.Room.PlayerCount.ToString());
           
            // A game counts as running only when curGameState is an int other than 0. A missing or
            // non-int value counts as not running. For example, a fresh room (state 0) with a
            // player count of 1 shows the picker.
            bool gameRunning = NetworkSession.Room.CustomProperties["curGameState"] is int state && state != 0;
            if (!gameRunning && NetworkSession.Room.PlayerCount <= 1)
            {
                // The picker calls startClient with the team that was chosen.
                CanvasGame.s.showChooseTeam(startClient);
                return;
            }

            // Room state may not have arrived yet; wait briefly for it, then spawn.
            StartCoroutine(startClientWhenRoomStateReady());
        }

        
        
        /// <summary>
        /// Polls every frame for up to 8 unscaled seconds for a running game state. If the room
        /// disappears, it stops without spawning. Otherwise it spawns on the weaker team, with Blue
        /// as the default, lowercased to match the "red" and "blue" strings used in player
        /// properties.
        /// </summary>
        private IEnumerator startClientWhenRoomStateReady()
        {
            float waited = 0f;
            while (waited < 8f)
            {
                // A room lost while waiting ends the coroutine without spawning anything.
                if (NetworkSession.Room == null) yield break;
                if (NetworkSession.Room.CustomProperties["curGameState"] is int state && state != 0)
                {
                    startClient(GetWeakerTeam(TeamName.Blue).ToString().ToLower());
                    yield break;
                }

                // Unscaled delta time, so a time scale of zero cannot stall the 8 s limit.
                waited += Time.unscaledDeltaTime;
                yield return null;
            }

            // Reached after the 8 s limit. startClient gets the same weaker-team choice and its
            // own checks decide what happens with the unset state.
            print("startClientWhenRoomStateReady: curGameState stayed None after " + 8f + "s — proceeding so startClient can handle it.");
            startClient(GetWeakerTeam(TeamName.Blue).ToString().ToLower());
        }

        
        
        /// <summary>
        /// Chooses a team for a joining player by scoring how far red is ahead of blue. Only other
        /// players are counted, and a room counter that is missing or not an int counts as 0.
        /// </summary>
        public TeamName GetWeakerTeam(TeamName defaultTeam)
        {
            TeamName result = defaultTeam; //if even, default team

            // Read from the room, so every client sees the same flag and kill totals when it
            // joins.
            Zalritor.Net.NetworkProperties roomProps = NetworkSession.Room.CustomProperties;
            int redFlags = (roomProps["redFlags"]  is int ? (int)roomProps["redFlags"]  : 0);
            int blueFlags = (roomProps["blueFlags"] is int ? (int)roomProps["blueFlags"] : 0);
            int redKills  = (roomProps["redKills"]  is int ? (int)roomProps["redKills"]  : 0);
            int blueKills = (roomProps["blueKills"] is int ? (int)roomProps["blueKills"] : 0);

            int redCount = 0, blueCount = 0;
            int redLvlSum = 0, blueLvlSum = 0;

            // The local player is not included, so the counts describe the room it is about to
            // join.
            foreach (var netPlayer in NetworkSession.OtherPlayers)
            {
                string netPlayerteam = netPlayer.CustomProperties["teamName"] as string;
                int level = 0;
                // XP is stored as a string property. A missing or unparsable value gives level 0.
                if (netPlayer.CustomProperties["xp"] is string xpText && int.TryParse(xpText, out int xpValue))
                {
                    level = Game.calcLevel(xpValue);
                }
                // Only the exact strings "red" and "blue" are counted. Players with an empty or
                // other team name are left out of both sides.
                if (netPlayerteam == "red")
                {
                    redCount++;
                    redLvlSum += level;
                }
                else if (netPlayerteam == "blue")
                {
                    blueCount++;
                    blueLvlSum += level;
                }
            }


            // Determine whether certain team is winning based on these categories:
            // 1) based on player levels
            // 2) based on players
            // 3) based on flags
            // 4) based on kills

            float levelWin = (redLvlSum - blueLvlSum) / 50f;           float playerWin = redCount - blueCount;
            float flagsWin = redFlags - blueFlags;
            float killsWin = redKills - blueKills;
            // Each term is a red-minus-blue difference, so a positive ratio picks Blue, a negative
            // one picks Red, and exactly zero keeps defaultTeam. Player and flag gaps weigh 2
            // each, kills 0.5 each, and levels 1/50 each. For example, red has one more player and
            // blue has two more kills: 0 + 2 + 0 - 1 = 1, so the result is Blue.
            float winningratio = (levelWin) + (playerWin * 2) + (flagsWin * 2) + (killsWin / 2f);
            // A ratio of exactly 0, for example an empty room with all counters at zero, keeps
            // defaultTeam.
            if (winningratio != 0)
            {
                result = (winningratio < 0) ? TeamName.Red : TeamName.Blue;
            }

            return result;
        }


        /// <summary>
        /// Logs the connection and raises the QA connected event when a QA event raiser exists.
        /// </summary>
        public override void OnConnectedToMaster()
        {
            Debug.Log("OnConnectedToMaster() was called by PUN. Now this client is connected and could join a room.");
            Zalritor.QA.GameEventRaiser.s?.RaiseConnectedToMaster();
        }

        /// <summary>
        /// Stages the server's match result message; malformed or incomplete payloads are rejected
        /// and the score POST falls through to the legacy path.
        /// </summary>
        public void OnMatchResultColyseus(Dictionary<string, object> dict)
        {
            // TryParseStore both checks the payload and stores it. Only on success are the staged
            // match id and XP change read back for the log.
            print(Zalritor.Core.Net.StagedMatchResult.TryParseStore(dict)
                ? "matchResult staged: matchId=" + Zalritor.Core.Net.StagedMatchResult.MatchId + " xpDelta="
                  + Zalritor.Core.Net.StagedMatchResult.XpDelta
                : "matchResult rejected (malformed/incomplete) — score POST falls through to legacy.");
        }

        public override void OnJoinedLobby()
        {
            Debug.Log("OnJoinedLobby(). This client is connected and does get a room-list, which gets stored as NetworkSession.GetRoomList().");
        }


        /// <summary>
        /// Host-side entry callback. It only sets enteredRoom, and spawning is left to
        /// OnJoinedRoom.
        /// </summary>
        public override void OnCreatedRoom()
        {
            // Lets the second loop of connectToRoom end for the host.
            enteredRoom = true;
            print("OnCreatedRoom() : " + NetworkSession.Room?.ToString());

        }
        /// <summary>
        /// Called by the network layer, and also directly by connectToRoom when the join handshake
        /// returns Proceed.
        /// </summary>
        public override void OnJoinedRoom()
        {
            // Set before any early return, so connectToRoom stops waiting even when the room is
            // then ignored or left.
            enteredRoom = true;
            print("OnJoinedRoom() : " + NetworkSession.Room?.ToString());

            // A disabled instance does nothing more, and because LeaveRoom also returns when
            // disabled, no leave happens here either.
            if (!enabled)
            {
                print(this + " is not enabled!");
                return;
            }

            if (Game.isSinglePlayer)
            {
                print("WARNING: OnJoinedRoom() > Game.isSinglePlayer="+Game.isSinglePlayer.ToString());
                return;
            }

            // A join that lands after a leave has begun is never played.
            if (leavingRoom)
            {
                print("WARNING: OnJoinedRoom() : already leaving!");
                LeaveRoom();
                return;
            }


            // Dumps the room properties in the editor only.
            if (Application.isEditor)
            {
                print(NetworkSession.Room.CustomProperties);
            }

            // The connection attempt is over once these checks are passed.
            attemptingRoomConnection = false;

            // Runs before startGame, so a refused room never spawns a player.
            if (refuseIncompatibleRoom()) return;
            // Outside a play level, the room is left straight away.
            if (g.isPlayLevel)
            {
                startGame();
                // Race mode starts the game here without going through startChooseTeam.
                if (Game.playMode != PlayMode.Race) startChooseTeam(); //start with no menu cover (we can see client spawn)
            }
            else
            {
                print("WARNING: is NOT PlayLevel .. so Leaving Room to try again...!");
                LeaveRoom();
            }

            Zalritor.QA.GameEventRaiser.s?.RaiseJoinedRoom();
            // The invite event is raised whether the room was played or left above, as long as
            // NetworkSession.Room is still set.
            var room = NetworkSession.Room;
            if (room != null)
                BrowserEventManager.Instance.OnRoomJoinedForInvite.Raise(new global::RoomJoinedPayload
                {
                    // The room is reported as joinable only while it is open and below its player
                    // limit.
                    roomName = room.Name,
                    isJoinable = room.IsOpen && room.PlayerCount < room.MaxPlayers
                });
                
        }

        /// <summary>
        /// Stops a non-host client from playing in a room whose net version or map content
        /// does not match its own; shows the mismatch message and leaves the room.
        /// </summary>
        bool refuseIncompatibleRoom()
        {
            // Hosts never refuse, and nothing is refused when GameData is missing or there is no
            // room.
            if (GameData.s == null || GameData.s.choices.isHost) return false;

            Room room = NetworkSession.Room;
            if (room == null) return false;

            Zalritor.Net.NetworkProperties roomProps = room.CustomProperties;

            System.Nullable<int> roomNetVersion = null;
            // roomNetVersion stays null when the room value cannot be read, and Check receives
            // that null.
            if (Zalritor.MapContent.MapContentCompat.TryReadInt(roomProps["netVersion"], out int rnv)) roomNetVersion = rnv;

            int roomMinLevel = 0;
            // A missing or unreadable minLevel leaves roomMinLevel at 0.
            Zalritor.MapContent.MapContentCompat.TryReadInt(roomProps["minLevel"], out roomMinLevel);

            // The local version depends on whether the room has a minimum level above 0, which is
            // the same flag the host uses when it stores netVersion in connectToRoom.
            int localNetVersion = GameData.s.getMapInfo(sceneName).GetNetVersion(roomMinLevel > 0);
            string roomContentId = Zalritor.MapContent.MapContentCompat.ReadContentId(roomProps["mapContentId"]);
            Zalritor.MapContent.ContentCompatResult compat = Zalritor.MapContent.MapContentCompat.Check(
                roomNetVersion, localNetVersion, roomContentId, SceneRouter.LocalContentId(sceneName));
            // Only a Compatible result lets the join go ahead.
            if (compat == Zalritor.MapContent.ContentCompatResult.Compatible) return false;

            string refusal = Zalritor.MapContent.MapContentCompat.MismatchMessage(sceneName);
            print("OnJoinedRoom: refusing room (" + compat + ") roomNetVersion=" + roomNetVersion
                  + " local=" + localNetVersion + " roomContentId=" + roomContentId + " : " + refusal);
            // Keeps the first disconnect cause that was recorded and does not overwrite it.
            if (phpLogin.disconnectCause.Length == 0) phpLogin.disconnectCause = "Room content mismatch: " + compat;
            // The message coroutine starts before LeaveRoom so the text is still held while the
            // leave runs.
            StartCoroutine(holdRefusalMessage(refusal));
            LeaveRoom();
            return true;
        }

        /// <summary>
        /// Rewrites the info text every frame for about 0.95 unscaled seconds, so other writers
        /// cannot replace the refusal message during that time.
        /// </summary>
        IEnumerator holdRefusalMessage(string message)
        {
            float held = 0f;
            while (held < 0.95f)
            {
                if (CanvasGame.s != null && CanvasGame.s.tInfoCenter != null) CanvasGame.s.tInfoCenter.text = message;
                held += Time.unscaledDeltaTime;
                yield return null;
            }
        }

        /// <summary>
        /// Clears enteredRoom and raises the QA left-room event and the invite left-room event.
        /// </summary>
        public override void OnLeftRoom()
        {
            enteredRoom = false;
            Zalritor.QA.GameEventRaiser.s?.RaiseLeftRoom();
            BrowserEventManager.Instance.OnRoomLeftForInvite.Raise();
        }

        /// <summary>
        /// Only the new master acts on the switch. It republishes the lobby roster and carries on
        /// the match clock.
        /// </summary>
        public override void OnMasterClientSwitched(Zalritor.Net.NetworkPlayer newMaster)
        {
            // Checks that this client is now master and still in a room before acting.
            if (NetworkSession.IsMasterClient && NetworkSession.Room != null)
            {
                roomNicknames_updateForLobby();
                // The new master continues the match clock from the time left.
                if (g != null && g.curTimeLeft > 0)
                {
                    // Rebases the clock on the time left. For example, with 95 s left,
                    // beganTimeLeft becomes 95 and startTime becomes now, so startCountdown goes
                    // on counting down from 95.
                    g.beganTimeLeft = g.curTimeLeft;
                    g.startTime = Game.MatchClockNow;
                    print("[GameManager] became master mid-match: clock continues from " + g.curTimeLeft.ToString("F0") + "s");
                }
            }
        }

        /// <summary>
        /// Registers the singleton, picks the play mode and adds this GameObject to the network
        /// callback targets.
        /// </summary>
        protected void Awake()
        {
            
            s = this;
            // The GameManagerRace subclass means Race, and everything else starts as Arena.
            Game.playMode = this is GameManagerRace ? PlayMode.Race : PlayMode.Arena;
            


            // Takes the main camera, which startClient later uses to place the spawned network
            // player.
            cam = Camera.main;
            doAwake();

            // The target set is created when missing. gotoLobby and OnDisconnectedFromServer set
            // it to null, so the next Awake creates a new one.
            if (NetworkSession.CallbackTargets == null) NetworkSession.CallbackTargets = new HashSet<GameObject>();
            NetworkSession.CallbackTargets.Add(gameObject);


        }

        /// <summary>
        /// Caches Game.s and pauses all audio in play levels. Nothing in this class unpauses it.
        /// </summary>
        protected void doAwake()
        {
            g = Game.s;
            if (g.isPlayLevel)
                AudioListener.pause = true;
        }

        void Start()
        {
            doStart();
        }

       
        /// <summary>
        /// Marks the shutdown so code that checks isShuttingDown can tell quitting apart from
        /// normal teardown.
        /// </summary>
        void OnApplicationQuit()
        {
            isShuttingDown = true;
        }
        
        /// <summary>
        /// Enabling again clears the shutdown flag.
        /// </summary>
        void OnEnable()
        {
           isShuttingDown = false;
        }

        /// <summary>
        /// Sets up the local session in order: editor test player, map manager, bot debug exit,
        /// single-player setup, then the network connection.
        /// </summary>
        public virtual void doStart()
        {
            print("GameManager.doStart()");

            // An active editor test player spawns at once on singlePlayerTeam. The later steps
            // still run afterwards.
            if (Game.s.editorTestPlayerObj && Game.s.editorTestPlayerObj.gameObject.GetActive())
            {
                Game.s.startTestPlayer();
                startClient(singlePlayerTeam.ToString());
            }

            // An empty mapManagers array skips map manager creation.
            if (mapManagers.Length > 0)
            {
                Instantiate(mapManagers[ClientData.chosenMapID - 1]); //0 is empty
            }


            botManager = BotManager.s;
            // Bot debug mode stops here, before any connection is tried.
            if (botManager && botManager.dbMode) return;

            // Net-off and single-player play levels return inside this block and never reach
            // connectToRoom.
            if (g.isPlayLevel && g.client)
            {
                // Play modes other than Arena and Defend do no setup here, but still return.
                if (Game.netOff || Game.isSinglePlayer)
                {
                    if (Game.playMode == PlayMode.Arena || Game.playMode==PlayMode.Defend)
                    {
                        // Editor test maps spawn bots and start the first round directly. Other
                        // maps only assign the team.
                        if (Game.inEditorTestMapMode)
                        {
                            if (botManager) botManager.startSpawnBots();
                            g.startFirstRound();
                        }
                        else
                        {
                            g.client.assignTeam(singlePlayerTeam);
                        }
                    }

                    return;
                }
            }
            //No connection!?   try connect:

           


           if (sceneName=="Lobby")
           {
               // Starting in the Lobby scene does not connect.
               print("We are still in lobby!  Aborting!");
               return;
           }


           // Asks the chat to remove this player from the lobby before connecting.
           if (SuperChat.s != null)
           {
               SuperChat.s.startRemoveLobbyPlayer();
           }
            
            
            // Every remaining path connects to a room.
            StartCoroutine(connectToRoom());

        }



        /// <summary>
        /// Creates (host) or joins the chosen room, then waits until the room callback has arrived.
        /// </summary>
        internal IEnumerator connectToRoom()
        {
            // Has two phases. First it obtains a room (host creates, client joins) within a time
            // limit. Then it waits for the entry callback or the join handshake.
            attemptingRoomConnection = true;

            float startTime = Time.time;


            // Stays null for clients, who only join by name.
            RoomOptions roomOptions = null;


            if (GameData.s.choices.isHost)
            {
                // Read from settings and cast to byte for MaxPlayers below.
                int maxPlayersPerRoom = GameData.s.settings.maxPlayersPerRoom;

                //Need To get list of players in room as we leave... this is bc MasterClient Changes hands...
                string roomNicknames = "";
                string roomLogins = "";
                // The roster strings start empty, and roomNicknames_updateForLobby fills them in
                // later.
                NetworkProperties customRoomProperties =
                    new NetworkProperties() {{"roomNicknames", roomNicknames}, {"roomLogins", roomLogins}, {"levelName", sceneName}};

                // Collects the display ids of the listed rooms so PickDisplayId can avoid ones
                // already in use. Values that cannot be converted are skipped.
                HashSet<int> knownDisplayIds = new HashSet<int>();
                foreach (RoomInfo room in NetworkSession.GetRoomList())
                {
                    int? parsedDisplayId = RoomIdGenerator.CoerceDisplayId(room.CustomProperties["displayId"]);
                    if (parsedDisplayId.HasValue)
                        knownDisplayIds.Add(parsedDisplayId.Value);
                }
                customRoomProperties.Add("displayId", RoomIdGenerator.PickDisplayId(knownDisplayIds));
                customRoomProperties.Add("minLevel", GameData.s.choices.chosenRoomMinLevel);
                customRoomProperties.Add("maxLevel", GameData.s.choices.chosenRoomMaxLevel);

                // A private room stores the fixed value 999999 as its netVersion instead of the
                // map's version.
                if (GameData.s.choices.chosePrivateRoom)
                {
                    print("MainMenu.chosenRoomIsPrivate!!!");
                    customRoomProperties.Add("netVersion", 999999);
                }
                else
                {
                    // The minimum-level flag decides which net version is published.
                    // refuseIncompatibleRoom compares against the same flag.
                    int netVersion = GameData.s.getMapInfo(sceneName).GetNetVersion(GameData.s.choices.chosenRoomMinLevel > 0);
                    customRoomProperties.Add("netVersion", netVersion);
                }
                // Content identity of the map this room will play; joining clients check it.
                string createContentId = SceneRouter.LocalContentId(sceneName);
                // mapContentId is stored only when the scene has a content id.
                if (!string.IsNullOrEmpty(createContentId))
                    customRoomProperties.Add("mapContentId", createContentId);

                // The team counters start at zero. Clients read blueKills, redKills, blueFlags and
                // redFlags back with plain int casts, so these keys need to exist.
                customRoomProperties.Add("blueKills", 0);
                    customRoomProperties.Add("redKills", 0);
                    
                    // Goal counters exist only in Soccar games, matching the Soccar-only reads in
                    // startClient.
                    if (GameData.s.settings.isSoccarGame)
                    {
                        customRoomProperties.Add("blueGoals", 0);
                        customRoomProperties.Add("redGoals", 0);
                    }
                    
                customRoomProperties.Add("blueFlags", 0);
                customRoomProperties.Add("redFlags", 0);
                
                // An empty owner string means the flag has no carrier.
                customRoomProperties.Add("flagOwner_red", "");
                customRoomProperties.Add("flagOwner_blue", "");

                customRoomProperties.Add("curTimeLeft", 0.0); //We start at 0 and pass time after intro complete!
                // 0 is the value startChooseTeam reads as "no game running".
                customRoomProperties.Add("curGameState", 0);

                // Stores the creator's level, which is also shown in the lobby.
                customRoomProperties.Add("createdByLevel", phpLogin.curLevel);
                // Clients copy this value into the Game in startGame.
                customRoomProperties.Add("flagCapturesDropBothFlags", g.flagCapturesDropBothFlags);


                // Stays 0 when the scene has no basePos object.
                int baseToBaseDistRows = 0;
                // Looks for either capitalisation of the base position container.
                GameObject basePosObj = GameObject.Find("basePos");
                if (basePosObj == null) { basePosObj = GameObject.Find("BasePos"); }
                if (basePosObj)
                {
                    baseToBaseDistRows = (basePosObj.transform.childCount / 2); //make sure the number in basePos list are always even!
                }
                // Range with int arguments excludes its maximum, so this picks a row from 1 to
                // rows. For example, 6 children give 3 rows and a pick of 1 to 3. With no rows,
                // Range(1, 1) returns 1. Both teams get the same row.
                int basePosRowIndex = UnityEngine.Random.Range(1, baseToBaseDistRows + 1);
                    customRoomProperties.Add("basePosNum_red", basePosRowIndex);
                    customRoomProperties.Add("basePosNum_blue", basePosRowIndex);

                
                
                // The flag position numbers come from FlagManager on the host and are stored for
                // the other clients.
                int flagPosNumRed = FlagManager.s.GetFlagPosNum(TeamName.Red);
                print("Create Room FlagPosNum Red: "+flagPosNumRed);
                int flagPosNumBlue = FlagManager.s.GetFlagPosNum(TeamName.Blue);
                print("Create Room FlagPosNum Blue: "+flagPosNumBlue);
                customRoomProperties.Add("flagPosNum_red", flagPosNumRed);
                customRoomProperties.Add("flagPosNum_blue", flagPosNumBlue);

                
                if (GameData.s.settings.isSoccarGame)
                {
                    // Holds an actor value. It starts at 0 and exists only in Soccar games.
                    customRoomProperties.Add("SoccarBallToucher", 0); //Player actor values..
                }

                // Keys listed here are visible in the room list. Any other room property is seen
                // only inside the room.
                List<string> customRoomPropertiesForLobby = new List<string>
                {
                    "levelName",
                    "displayId",
                    "roomNicknames",
                    "roomLogins",
                    "minLevel",
                    "maxLevel",
                    "netVersion",
                };
                // Lists mapContentId only when it was actually added above.
                if (!string.IsNullOrEmpty(createContentId))
                    customRoomPropertiesForLobby.Add("mapContentId");
                customRoomPropertiesForLobby.Add("curGameState");
                customRoomPropertiesForLobby.Add("createdByLevel");
                customRoomPropertiesForLobby.Add("timeOfDay");

                // Only the host builds room options.
                roomOptions = new RoomOptions();
                roomOptions.CustomRoomProperties = customRoomProperties;
                roomOptions.CustomRoomPropertiesForLobby = customRoomPropertiesForLobby.ToArray();
                roomOptions.MaxPlayers = (byte) maxPlayersPerRoom;
            }

            // Polls once a second until a room exists or the 20 s limit passes. It reconnects when
            // disconnected, and otherwise creates or joins the room.
            while (NetworkSession.Room == null)
            {
                attemptingRoomConnectionSecs = Time.time - startTime;
                // Shows the connection state unless it mentions a lobby.
                if (!NetworkSession.ConnectionStateDetailed.ToString().ToLower().Contains("lobby"))
                    CanvasGame.s.tInfoCenter.text = (NetworkSession.ConnectionStateDetailed.ToString());
                // On timeout it shows the failure text, leaves and ends the coroutine.
                if (Time.time - startTime > attemptingRoomConnectionTimeout)
                {
                    CanvasGame.s.tInfoCenter.text = ("Unable to connect");
                    LeaveRoom();
                    yield break;
                }

                if (!NetworkSession.IsConnected)
                {
                    print("Not Connected...");
                    // Reconnects with the game version, and the message is appended to the state
                    // text already shown.
                    NetworkSession.Connect(Game.gameVersion);
                    CanvasGame.s.tInfoCenter.text += ("Reconnecting to server...");
                }
                else if (NetworkSession.Room == null)
                {

                    if (GameData.s.choices.isHost)
                    {
                        // The host creates the room under the chosen name with the options built
                        // above.
                        bool createResult = NetworkSession.CreateRoom(GameData.s.chosenRoomName, roomOptions, TypedLobby.Default);
                        print("CreateRoom result=" + createResult);
                        if (createResult)
                        {
                            // A successful create request exits the loop before Room is set, and
                            // the next loop waits for the callback.
                            break;
                        }
                    }
                    else
                    {
                        // The client waits frame by frame until the session is ready, then joins
                        // by name.
                        while (!NetworkSession.IsConnectedAndReady)
                        {
                            yield return null;
                        }
                        
                        // A failed join is retried on the next pass, one second later.
                        NetworkSession.JoinRoom(GameData.s.chosenRoomName);
                    }

                }

                yield return new WaitForSeconds(1);
            }



            // Seconds spent in the room with the handshake step at Wait.
            float waitedForLocalPlayer = 0f;
            // The handshake timer only grows on frames where the room is connected and the step is
            // Wait. Otherwise the loop polls once a second.
            while (!enteredRoom)
            {
                // The status lines are printed only before any handshake wait has built up.
                if (waitedForLocalPlayer <= 0f)
                {
                    print("Waiting for " + (GameData.s.choices.isHost ? "OnCreatedRoom" : "OnJoinedRoom"));
                    print("Connection State:" + NetworkSession.ConnectionStateDetailed + "  Time:" + (Time.time - startTime));
                }

                if (NetworkSession.Room != null && NetworkSession.ConnectionState == ConnectionState.Connected)
                {
                    // The handshake decides from whether a local player exists and how long this
                    // loop has waited. It returns Proceed, Wait, or another step that means giving
                    // up.
                    JoinHandshake.Step stuckStep = JoinHandshake.Next(NetworkSession.LocalPlayer != null, waitedForLocalPlayer);
                    if (stuckStep == JoinHandshake.Step.Proceed)
                    {
                        print("Forcing OnJoinedRoom()..");
                        // The forced OnJoinedRoom sets enteredRoom, which ends this loop.
                        OnJoinedRoom();
                    }
                    else if (stuckStep == JoinHandshake.Step.Wait)
                    {
                        waitedForLocalPlayer += Time.unscaledDeltaTime;
                        yield return null;
                    }
                    else
                    {
                        // In the room but no local player ever arrived: return to the lobby.
                        print("connectToRoom: in the room for " + waitedForLocalPlayer + "s with no local player (no welcome from the room) — returning to the lobby.");
                        // Records the handshake timeout only if no earlier cause was stored.
                        if (phpLogin.disconnectCause.Length == 0) phpLogin.disconnectCause = "JoinHandshakeTimeout";
                        CanvasGame.s.tInfoCenter.text = ("Unable to connect");
                        LeaveRoom();
                        yield break;
                    }
                }
                else
                {
                    // Without a connected room, the loop polls once a second and the handshake
                    // timer does not grow.
                    yield return new WaitForSeconds(1);
                }
            }

            // Clears the connection status text once the room has been entered.
            CanvasGame.s.tInfoCenter.text = ("");

        }


        /// <summary>
        /// Spawns the local player on a team and syncs the match clock, scores and state from the
        /// room. The clock setup is skipped in single player.
        /// </summary>
        public virtual void startClient(string chooseTeamName)
        {
            // A second call after the client exists is ignored, so the team picker and the waiting
            // coroutine cannot spawn twice.
            if (g.hasClient)
            {
                print("startClient() IGNORED — local client already spawned (re-entry guard). team=" + chooseTeamName);
                return;
            }

            // In multiplayer there must be a network local player to publish properties for.
            // Without one, this client gives up and leaves.
            if (!JoinHandshake.CanSpawnLocalPlayer(Game.isMultiplayer, NetworkSession.LocalPlayer != null))
            {
                print("startClient() ABORTED — the room has no local player for this client; returning to the lobby. team=" + chooseTeamName);
                if (phpLogin.disconnectCause.Length == 0) phpLogin.disconnectCause = "NoLocalPlayerAtSpawn";
                if (CanvasGame.s != null && CanvasGame.s.tInfoCenter != null) CanvasGame.s.tInfoCenter.text = ("Unable to connect");
                LeaveRoom();
                return;
            }

            // Runs before the name is lowered, so "blue" in any case picks entity 1.
            if (assignEntityChoiceByTeamChoice || ((!GameData.s.settings.hasGarage) && Game.chosenCarNum == 0))
            { Game.chosenCarNum = (chooseTeamName.ToLower() == "blue") ? 1 : 2; }

            // From here on, the team name is lowercase, matching the "red" and "blue" checks
            // elsewhere.
            chooseTeamName = chooseTeamName.ToLower();
            print("startClient()  chooseTeamName="+chooseTeamName);
            // A new table replaces any earlier one, and setMyCustomProp and resetMyBattleProps
            // then update it.
            myProps = new NetworkProperties();

            //Following is basic custom data reset EVERY round or enterRoom
            myProps.Add("teamName", chooseTeamName); //blue/red/""
            // Counters are stored as strings. GetWeakerTeam and the lobby roster parse xp the same
            // way.
            myProps.Add("xpEarned", "0");
            myProps.Add("killsWon", "0");
            myProps.Add("deathsDone", "0");
            
            if (GameData.s.settings.isSoccarGame)
            {
                myProps.Add("goalsWon", "0");
            }
            
            myProps.Add("flagsWon", "0");

            //Following custom data only entered when joining first time per session
            myProps.Add("xp", (phpLogin.curXP + ""));
            // Uses the form login when one exists, and otherwise the login by address.
            myProps.Add("login", ((phpLogin.formLogin.Length > 0) ? phpLogin.formLogin : phpLogin.loggedWithIP) + "");
            myProps.Add("nickname", phpLogin.formNickname + "");
            myProps.Add("upgrades", phpLogin.getUpgradesTxt());
            myProps.Add("drivingCarID", "0");
            myProps.Add("chosenCarNum", Game.chosenCarNum + "");
            myProps.Add("isBot", "0");

            // The avatar configuration is added only when a preference name is set.
            if (MTAvatar.prefName.Length > 0)
            {
                myProps.Add("avatarConfig", PlayerPrefs.GetString(MTAvatar.prefName));
            }

            // Only multiplayer publishes properties and creates a network player.
            if (Game.isMultiplayer)
            {
                NetworkSession.LocalPlayer.SetCustomProperties(myProps);
                // Spawns the prefab by name at a point 20 units behind and 20 units above the
                // camera, with the camera's rotation.
                NetworkSession.Instantiate(playerPrefab.name, ((cam.transform.position - cam.transform.forward * 20) + (cam.transform.up * 20)), cam.transform.rotation,
                    0, null);
            }

            if (CanvasGame.s)
            {
                CanvasGame.s.init();
            }
            
            // The team is assigned after the canvas is initialised, and drivingCar is read right
            // after that.
            g.client.assignTeam(chooseTeamName);

            car = g.client.drivingCar;


            // Jets start from their aircraft carrier. Every other entity starts from a fresh spawn
            // transform.
            if (car && car.pentityType == PentityType.Jet)
            {
                car.jetParams.aircraftCarrier.init(car);
            }
            else
            {
                Transform spawnTF;
                if (Game.isSinglePlayer)
                {
                    // Single player copies the entity's own current pose into a new GameObject and
                    // starts from there.
                    spawnTF = new GameObject("spawnTF").transform;
                    spawnTF.match(g.client.curEntity.tf);
                    g.client.curEntity.initPos(spawnTF);
                }
                else
                {
                    // Multiplayer copies the pose of the home base spawn point.
                    spawnTF = new GameObject("spawnTF").transform;
                    spawnTF.match(g.client.curEntity.homeBase.spawnTF);
                    g.client.curEntity.initPos(spawnTF);
                }
            }

            // Takes the entity out of freeze mode so it can move.
            g.client.curEntity.stopFreezeMode();

            if (g.client.isInCar)
            {
                CanvasGame.s.carDash.SetActive(g.client.isInCar);

                // A camera that is missing or not yet set up is fetched from the entity and
                // started.
                if (!g.client.curEntity.carCam || !g.client.curEntity.carCam.inited)
                {
                    g.client.curEntity.carCam = g.client.curEntity.tf.GetComponent<CarCam>();
                    g.client.curEntity.carCam.init();
                    g.client.curEntity.carCam.startCam();
                }
            }


            assignEnemiesOfLocalPlayer();

            // The start time is set in every mode, and single player stops right after that,
            // before any room access.
            g.startTime = Game.MatchClockNow;
            if (Game.isSinglePlayer)
            {
                return;
            }

            // The master sets the round time from settings (the editor uses its own value), resets
            // the scores, publishes the time and starts the clock.
            if (NetworkSession.IsMasterClient)
            {
                g.curTimeLeft = (Application.isEditor ? GameData.s.settings.editorTimePerRound : GameData.s.settings.totalTimePerRound);
                g.beganTimeLeft = (Application.isEditor ? GameData.s.settings.editorTimePerRound : GameData.s.settings.totalTimePerRound);
                
                // The time is written into the local room table, which is then published as a
                // whole.
                NetworkSession.Room.CustomProperties["curTimeLeft"] = g.curTimeLeft;
                g.resetMatchScores();
                print("UPDATE Time Room Prop");
                NetworkSession.Room.SetCustomProperties(NetworkSession.Room.CustomProperties);
                startClock();
            }
            else
            {
                // A non-master takes the time left from the room. It falls back to the settings
                // value only when the property is missing.
                if (NetworkSession.Room.CustomProperties["curTimeLeft"] != null)
                {
                    // The host stores curTimeLeft as a double, which is what this cast expects.
                    g.beganTimeLeft = (double) NetworkSession.Room.CustomProperties["curTimeLeft"];
                }
                else
                {
                    g.beganTimeLeft = (Application.isEditor ? GameData.s.settings.editorTimePerRound : GameData.s.settings.totalTimePerRound);
                }

                g.curTimeLeft = g.beganTimeLeft;
                
                // These plain casts need the int counters the host creates in connectToRoom.
                g.teamBlueKills = (int) NetworkSession.Room.CustomProperties["blueKills"];
                g.teamRedKills = (int) NetworkSession.Room.CustomProperties["redKills"];
                if (GameData.s.settings.isSoccarGame)
                {
                    g.teamBlueGoals = (int) NetworkSession.Room.CustomProperties["blueGoals"];
                    g.teamRedGoals = (int) NetworkSession.Room.CustomProperties["redGoals"];
                }
                g.teamBlueFlags = (int) NetworkSession.Room.CustomProperties["blueFlags"];
                g.teamRedFlags = (int) NetworkSession.Room.CustomProperties["redFlags"];
                g.updateTeamStats();





                
                print("JOING MODE: room CustomProperties: GameState: " +(GameState)NetworkSession.Room.CustomProperties["curGameState"]);
                // Battle starts the clock. None leaves the room. Any other state is applied, and
                // in Results the result rows are built as well.
                if ((GameState)NetworkSession.Room.CustomProperties["curGameState"] == GameState.Battle)
                {
                    startClock();
                }
                else
                {
                    GameState curMode = (GameState) NetworkSession.Room.CustomProperties["curGameState"];
                    print("curRoomMode=" + curMode);
                    if (curMode == GameState.None)
                    {
                        print("WARNING ROOM MODE IS NOTHING!");
                        LeaveRoom();
                    }
                    else
                    {
                        // setGameState runs as a coroutine, so the gameState check just below sees
                        // whatever its first step has set.
                        StartCoroutine(g.setGameState((GameState) NetworkSession.Room.CustomProperties["curGameState"]));
                        if (g.gameState == GameState.Results)
                        {
                            sortThePlayerList();
                        }
                    }
                }
                
            }
            
            print("NetworkSession.Room.PlayerCount=" + NetworkSession.Room.PlayerCount);


            // Bots fill in only when this client is alone in the room.
            if (botManager && NetworkSession.Room.PlayerCount <= 1)
            {
                print("startClient() > NetworkSession.Room.PlayerCount<=1 so spawnBots()");
                botManager.startSpawnBots();
            }
        }

        /// <summary>
        /// Looks at every PlayerEntity in the scene and marks each player that is not the local
        /// client as an enemy.
        /// </summary>
        void assignEnemiesOfLocalPlayer()
        {
            PlayerEntity[] allTanks = FindObjectsOfType<PlayerEntity>();

            foreach (PlayerEntity playerEntity in allTanks)
            {
                Player player = playerEntity.player;
                if (player && player != g.client)
                {
                    player.assignIsEnemy();
                }
            }
        }
        
        
        /// <summary>
        /// Prepares the match: enemy marks, framerate history and the optimizer. In Arena it also
        /// applies room flag rules and base positions.
        /// </summary>
        public virtual void startGame()
        {
            print("GameManager:StartGame");
            assignEnemiesOfLocalPlayer();
            
            if (Framerate.s)
            {
                Framerate.s.ResetHistory();
            }
            
            // The optimizer coroutine runs on the optimizer component itself.
            Optimizer optimizer = GetComponent<Optimizer>();
            if (optimizer)
            {
                optimizer.StartCoroutine(optimizer.LateStartOptimizer());
            }

            // Every mode other than Arena stops here, before the base setup and OnGameStarted.
            if (Game.playMode != PlayMode.Arena) //only in normal mode
            {
                return;
            }
            
            

            // Check if a flag capture drops both flags or not
            if (Game.isMultiplayer && NetworkSession.Room.CustomProperties["flagCapturesDropBothFlags"] != null)
            {
                // The room value is cast to bool, as the host stored it in connectToRoom.
                g.flagCapturesDropBothFlags = (bool) NetworkSession.Room.CustomProperties["flagCapturesDropBothFlags"];
            }

            //Set Base locations here for all clients
            if (Game.isMultiplayer && NetworkSession.Room.CustomProperties["basePosNum_red"] != null && GameObject.Find("BaseTeam-blue-pos1") != null)
            {
                // Base rows are read only when the scene has a BaseTeam-blue-pos1 object.
                basePosNum_red = (int) NetworkSession.Room.CustomProperties["basePosNum_red"];
                basePosNum_blue = (int) NetworkSession.Room.CustomProperties["basePosNum_blue"];
            }

            
            
            // Row n uses objects named by team and n. For example, row 2 uses "BaseTeam-blue-pos2"
            // and "BaseTeam-red-pos2".
            if (basePosNum_red > 0 || basePosNum_blue > 0)
            {
                Base.blue.tf.position = GameObject.Find("BaseTeam-blue-pos" + basePosNum_blue).transform.position;
                Base.blue.tf.rotation = GameObject.Find("BaseTeam-blue-pos" + basePosNum_blue).transform.rotation;
                Base.red.tf.position = GameObject.Find("BaseTeam-red-pos" + basePosNum_red).transform.position;
                Base.red.tf.rotation = GameObject.Find("BaseTeam-red-pos" + basePosNum_red).transform.rotation;
            }
            
            

            // Single player begins the first round here, because it never starts a clock.
            if (Game.isSinglePlayer)
            {
                g.startFirstRound();
            }

            OnGameStarted.Invoke();
        }

        /// <summary>
        /// Starts the round clock and the inactivity checks. The master calls this from
        /// startClient, and other clients call it when they join during Battle.
        /// </summary>
        public void startClock()
        {
            StartCoroutine(startCountdown());

            StartCoroutine(RefreshNetworkState());
        }

        // Inactivity logout for the local client and kicks for inactive other players, once per second.
        IEnumerator RefreshNetworkState()
        {
            // Runs once a second while connected. After a disconnect, a multiplayer client that
            // has no room records the cause and leaves.
            while (NetworkSession.IsConnected)
            {
                // Inactivity only counts during Battle.
                if (g.gameState==GameState.Battle)
                {

                    if (NetworkSession.Room != null)
                    {
                        if (g.client)
                        {
                            if (Time.time - g.client.timeOfLastActivity > inactivityLogout)
                            {
                                // For example, with the 180 s limit and 185 s idle, the value is
                                // ceil(190 - 185) = 5. At 190 s idle or more the value reaches 0
                                // or below, and the client leaves.
                                logoutCountdown = Mathf.CeilToInt((inactivityLogout + 10) - (Time.time - g.client.timeOfLastActivity));
                                // Each new value is acted on once, because the last value is
                                // remembered below.
                                if (logoutCountdown != prevLogoutCountdown)
                                {
                                    if (logoutCountdown > 0)
                                    {
                                        g.informBottom(("[INACTIVE] You will be logged out in:" + logoutCountdown), 2f);
                                    }
                                    else
                                    {
                                        LeaveRoom();
                                    }

                                    prevLogoutCountdown = logoutCountdown;
                                }
                            }
                        }

                        foreach (Player otherPlayer in g.getOtherHumanPlayers())
                        {
                            // Other human players are kicked after more than 190 s idle, the same
                            // point at which the local client logs out.
                            if (Time.time - otherPlayer.timeOfLastActivity > inactivityLogout + 10)
                            {
                                otherPlayer.netPlayer.kickPlayer();
                            }
                        }
                    }
                    else
                    {
                        db.p("WARNING:  NetworkSession.Room is NULL!");
                    }
                }

                yield return new WaitForSeconds(1);
            }

            // Only multiplayer handles a lost room after the loop ends.
            if (Game.isMultiplayer )
            {
                if(NetworkSession.Room == null)
                {
                    print("WARNING:  NetworkSession.Room is NULL!");
                    if (phpLogin.disconnectCause.Length == 0) phpLogin.disconnectCause = "Lost Room Connection";
                    
                    LeaveRoom();
                }
            } 
        }

        /// <summary>
        /// True while countdownToNextCarRound is counting down.
        /// </summary>
        public bool countingToNextRound
        {
            get;
            private set;
        }

        public void startCountdownToNextCarRound()
        {
            StartCoroutine(countdownToNextCarRound());
        }

        /// <summary>
        /// Waits for the client, freezes its car, counts 3-2-1 with the sound, then enters Battle
        /// if needed and unfreezes the client's car and every bot car.
        /// </summary>
        IEnumerator countdownToNextCarRound()
        {
            print("countdownToNextCarRound");
            countingToNextRound = true;

            //wait for client: 
            while (!g.hasClient)
            {
                yield return new WaitForSeconds(1);
            }

            // The car stays frozen for the whole countdown.
            g.client.drivingCar.startFreezeMode();
            g.carCam.moveCamToCar();

            // Shows 3, 2 and 1, one second apart, then clears the text.
            int cCountdown = 3;
            Audio.Play(sndCountGetReady, sndCountGetReadyVol, 1f); 
            while (cCountdown > 0)
            {
                CanvasGame.s.tInfoCenter.text = (cCountdown+"");                
                yield return new WaitForSeconds(1);
          
                cCountdown--;
            }
            countingToNextRound = false;
            CanvasGame.s.tInfoCenter.text = ("");
            
            // Battle is started only when the game is not already in it.
            if (g.gameState != GameState.Battle)
            {
                g.startGameState(GameState.Battle);
            }

            g.client.drivingCar.stopFreezeMode();
            
            // Bot cars are unfrozen together with the client's car.
            foreach (Player bot in BotManager.s.bots)
            {
                bot.drivingCar.stopFreezeMode();
            }
           


        }


        /// <summary>
        /// Waits for the client, starts the first round, then ticks once a second. The master
        /// computes the time left and publishes it, and other clients read it. The round ends once,
        /// the first time a ready clock reaches zero.
        /// </summary>
        IEnumerator startCountdown()
        {
            // Checks every half second until the local client exists.
            while (!Game.s.hasClient)
            {
                db.p("waiting for client..");
                yield return new WaitForSeconds(0.5f);
            }

            g.startFirstRound();

            if (g.client.isInCar)
            {
                g.carCam.moveCamToCar();
            }

            while (NetworkSession.IsConnected && NetworkSession.Room != null)
            {
                // Only the master owns the clock value.
                if (NetworkSession.IsMasterClient)
                {
                    masterClientIsReady = true;

                    // The master computes the time left and publishes it to the room.
                    g.elapsedTime = Game.MatchClockNow - g.startTime;
                    // For example, with beganTimeLeft 300 and 42.4 s elapsed, the time left is
                    // 257.6.
                    g.curTimeLeft = g.beganTimeLeft - g.elapsedTime;

                    NetworkSession.Room.CustomProperties["curTimeLeft"] = g.curTimeLeft;
                    NetworkSession.Room.SetCustomProperties(NetworkSession.Room.CustomProperties);
                }
                else
                {
                    // Other clients read the time left from the room.
                    if (NetworkSession.Room.CustomProperties["curTimeLeft"] == null)
                    {
                        // A missing value is replaced with 0.0 and published, so the cast below
                        // always has a double to read.
                        print("WARNING: CustomProperties[curTimeLeft]==null !!!  (RESETING to 0.0)");
                        NetworkSession.Room.CustomProperties["curTimeLeft"]= 0.0;
                        NetworkSession.Room.SetCustomProperties(NetworkSession.Room.CustomProperties);
                    }

                    g.curTimeLeft = (double) NetworkSession.Room.CustomProperties["curTimeLeft"];

                    // The first positive value seen marks the clock as ready on this client.
                    if (g.curTimeLeft > 0)
                    {
                        masterClientIsReady = true;
                    }
                }

                // When ready and out of time, it clears the clock text, clamps the time to 0, ends
                // the round and resets readiness, so the next startCountdown waits again.
                if (masterClientIsReady && g.curTimeLeft <= 0)
                {
                    CanvasGame.s.txtClock.text ="";
                    g.curTimeLeft = 0;
                    g.endRound();
                    masterClientIsReady = false;
                    yield break;
                }
                else
                {

                    // Before the clock is ready, a non-positive time only blanks the display.
                    if (g.curTimeLeft <= 0)
                    {
                        CanvasGame.s.txtClock.text = "";
                    }
                    else
                    {
                        // Cast to float for the clock text formatting.
                        CanvasGame.s.txtClock.text = Game.getClockTxt((float) g.curTimeLeft);
                    }

                    // The previous time left is kept on the Game each tick.
                    g.prevTimeLeft = g.curTimeLeft;
                }

                yield return new WaitForSeconds(1);
            }
        }

        /// <summary>
        /// Each loss of focus restarts the watcher, so its timer begins again from that loss.
        /// </summary>
        private void OnApplicationFocus(bool hasFocus)
        {
            appHasFocus = hasFocus;
            print($"OnApplicationFocus: hasFocus = {hasFocus}");

            if (appHasFocus == false)
            {
                if (handleLostAppFocusCoroutine != null)
                {
                    StopCoroutine(handleLostAppFocusCoroutine);
                }

                handleLostAppFocusCoroutine = StartCoroutine(handleLostAppFocus());
            }
        }

        /// <summary>
        /// Starts out true. OnApplicationFocus keeps it up to date, and the watcher stops once it
        /// is true again.
        /// </summary>
        private bool appHasFocus = true;

        Coroutine handleLostAppFocusCoroutine;

        double serverTimeOfLostFocus;

        /// <summary>
        /// Measures unfocused time with the network session clock instead of frame time. After 120
        /// s without focus it leaves the room, except for the two logins listed below. It ends
        /// early if focus comes back.
        /// </summary>
        IEnumerator handleLostAppFocus()
        {
            serverTimeOfLostFocus = NetworkSession.Time;

            while (appHasFocus == false)
            {
                var secondsSinceLoseFocus = NetworkSession.Time - serverTimeOfLostFocus;


                var maxSeconds = 120;
                
                if (secondsSinceLoseFocus > maxSeconds)
                {
                    if (phpLogin.formLogin == "adminuser" || phpLogin.formLogin == "adminuser2")
                    {
                        print("Normally Kick for Lost Focus, ABORTing because Admin");
                    }
                    else
                    {
                        LeaveRoom();
                    }

                    yield break;
                }

                yield return null;
            }
        }


        /// <summary>
        /// Run by the master only. It rebuilds the lobby roster strings from the current players
        /// and publishes them as room properties.
        /// </summary>
        [NetworkRpc]
        public void roomNicknames_updateForLobby()
        {

            // Non-master callers do nothing.
            if (!NetworkSession.IsMasterClient) return;

            string nicknames = "";
            string logins = "";
            HashSet<int> seenActors = new HashSet<int>();

            // Each entry ends with a comma, for example "nickA  [3],nickB  [7]," for nicknames
            // with levels.
            for (int i = 0; i < NetworkSession.Players.Count(); i++)
            {
                NetworkPlayer player = NetworkSession.Players[i];
                // Build the lobby row once per actor.
                if (player == null || !seenActors.Add(player.ActorId))
                {
                    // A missing player or an actor id seen before is skipped, so each actor gets
                    // one entry.
                    continue;
                }

                // A player without a nickname gets no nickname entry, but can still add a login
                // entry.
                if (player.CustomProperties["nickname"] != null)
                {
                    int plLevel = 0;
                    if (player.CustomProperties["xp"] is string plXpText && int.TryParse(plXpText, out int plXp))
                    {
                        plLevel = Game.calcLevel(plXp);
                    }

                    nicknames = nicknames + player.CustomProperties["nickname"] + "  [" + plLevel + "],";
                }

                if (player.CustomProperties["login"] != null)
                {
                    logins = logins + player.CustomProperties["login"] + ",";
                }
            }

            // Both strings replace the previous roster in full.
            NetworkSession.Room.CustomProperties["roomNicknames"] = nicknames;
            NetworkSession.Room.CustomProperties["roomLogins"] = logins;
            print("UPDATE Nicknames for Lobby");
            NetworkSession.Room.SetCustomProperties(NetworkSession.Room.CustomProperties);
        }


        public void botKill(Player bot, Player playerKilled)
        {
        }

        /// <summary>
        /// Builds the XP message and shows it for 3.5 s. For example, (40, "Flag") shows "Flag
        /// +40xp", while "Kill" shows "+40xp".
        /// </summary>
        public void informXPEarned(int xp, string informType)
        {
            curInformXP = xp;
            curInformType = informType;

            string inform = "+" + curInformXP + "xp";
            if (curInformType != "Kill")
            {
                inform = curInformType + " " + inform;
            }

            CanvasGame.s.tXPmsg.text = (inform);
            CanvasGame.s.tXPmsg.enabled = true;
            // A newer message cancels the earlier clear, so each message shows for the full 3.5s.
            CancelInvoke("clearXPmsg");
            Invoke("clearXPmsg", 3.5f);
        }

        /// <summary>
        /// Invoked by name from informXPEarned, so renaming it also means changing those strings.
        /// </summary>
        void clearXPmsg()
        {
            CanvasGame.s.tXPmsg.text = ("");
            CanvasGame.s.tXPmsg.enabled = false;
        }

        /// <summary>
        /// The base class earns no rank points, and subclasses can override this.
        /// </summary>
        public virtual int getMyRankPointsEarned(int rankWon)
        {
            return 0;
        }

        /// <summary>
        /// Sorts in descending order of XP earned. Equal scores return 0.
        /// </summary>
        public class PlayerCompare : Comparer<Player>
        {
            /// <summary>
            /// Returns scoreY - scoreX, so higher XP sorts first. For example, X = 50 and Y = 80
            /// gives 30, which is positive, so X goes after Y.
            /// </summary>
            public override int Compare(Player playerX, Player playerY)
            {
                int scoreX = playerX.getXPearned();
                int scoreY = playerY.getXPearned();

                if ((scoreY - scoreX) == 0)
                {
                    int tieBreakResult = scoreY - scoreX;

                    if (tieBreakResult == 0)
                    {
                        return 0;
                    }

                    return tieBreakResult;
                }

                // A negative result puts X first.
                return scoreY - scoreX; //cause highest score would be be first player in array
            }
        }

        /// <summary>
        /// Sorts the players by XP earned and builds the round result rows.
        /// </summary>
        public virtual void sortThePlayerList()
        {
            // Refreshes remote values and snapshots every human player before sorting, so the rows
            // include the latest published stats.
            readAllPlayerBattleProps();
            foreach (Player player in g.getAllPlayers()) RememberPlayerForResults(player);

            // The live players are sorted separately from the result rows.
            sortedPlayerList = g.getAllPlayers().ToArray();

            winningTeam = g.winningTeam;
            Array.Sort(sortedPlayerList, new PlayerCompare());

            // Rows come from the snapshots, so players who were remembered earlier still appear
            // after they leave.
            List<ResultPlayerSnapshot> resultRows = new List<ResultPlayerSnapshot>(resultPlayerSnapshots.Values);
            // Sorted by XP earned from high to low, then by actor id from low to high. For
            // example, two players on 30 XP with ids 4 and 2 are ranked 2, then 4.
            resultRows.Sort((ResultPlayerSnapshot left, ResultPlayerSnapshot right) =>
            {
                int xpComparison = right.xpEarned.CompareTo(left.xpEarned);
                return xpComparison != 0 ? xpComparison : left.actorId.CompareTo(right.actorId);
            });

            // One row per snapshot. The rank is the position in the sorted list plus 1.
            sortedPlayerListResults = new NetworkProperties[resultRows.Count];

            for (int i = 0; i < resultRows.Count; i++)
            {
                ResultPlayerSnapshot playerRow = resultRows[i];
                // Each row is read from the snapshot values, not from the live Player.
                int curXP = playerRow.curXP;
                int xpEarned = playerRow.xpEarned;

                //winning team earns double XP
                if (playerRow.teamName == g.winningTeam)
                {
                    // For example, a winner who earned 30 is counted as 60, before the XP factor
                    // is applied below.
                    xpEarned *= 2;
                }

                string curXPText = (curXP + "");

                sortedPlayerListResults[i] = new NetworkProperties();
                sortedPlayerListResults[i]["playerId"] = playerRow.actorId;
                sortedPlayerListResults[i]["rank"] = i + 1; //add 1 for rank!
                sortedPlayerListResults[i]["name"] = playerRow.name;
                sortedPlayerListResults[i]["flags"] = (playerRow.flagsWon + "");
                sortedPlayerListResults[i]["kills"] = (playerRow.killsWon + "");
                sortedPlayerListResults[i]["deaths"] = (playerRow.deathsDone + "");
                sortedPlayerListResults[i]["goals"] = (playerRow.goalsWon + "");
                sortedPlayerListResults[i]["xp"] = curXPText;
                // Floor of the doubled or plain XP times Game.xpCoef, with a leading plus sign.
                sortedPlayerListResults[i]["xpEarned"] = ("+" + Mathf.FloorToInt(xpEarned * Game.xpCoef).ToString());
                // "total" holds the same current-XP text as "xp".
                sortedPlayerListResults[i]["total"] = (curXPText);
                sortedPlayerListResults[i]["level"] = (Game.calcLevel(curXP) + "");
                sortedPlayerListResults[i]["teamName"] = playerRow.teamName;
                sortedPlayerListResults[i]["isClient"] = playerRow.isClient;
            }

            // Listeners get the finished array, which is also kept in sortedPlayerListResults.
            OnRoundResultsSet.Invoke(sortedPlayerListResults);
        }

        /// <summary>
        /// Saves XP, removes the local player, leaves the network room and then reloads the scene
        /// or goes to the lobby. Only the first call on an enabled instance does anything.
        /// </summary>
        public void LeaveRoom(bool doSwitchTeam = false)
        {
            print("gameManager.LeaveRoom()");
            // A disabled instance returns before leavingRoom is set.
            if (!enabled)
            {
                return;
            }

            if (leavingRoom)
            {
                return;
            }

            // Set before any work is done, so calls coming back from the steps below return early.
            leavingRoom = true;
            print("leavingRoom=" + leavingRoom);

            // The XP save is started before leaving, and the later coroutines wait a limited time
            // for it.
            if (g.hasClient)
            {
                g.saveClientXP();
            }
            // Counts a finished match for onboarding on every leave that gets this far.
            OnboardingState.RecordMatchCompleted();


            if (NetworkSession.Room != null)
            {
                if (g.client)
                {
                    // The local player is destroyed before the network room is left.
                    g.client.selfDestruct("Departed!");
                }

                NetworkSession.LeaveRoom();
            }

            // Any StreamBundle object in the scene is stopped.
            if (GameObject.Find("StreamBundle"))
            {
                GameObject.Find("StreamBundle").GetComponent<StreamBundle>().kill();
            }

            // A team switch reloads this scene, and any other leave goes to the lobby.
            if (doSwitchTeam)
            {
                StartCoroutine(switchTeam());
            }
            else
            {
                StartCoroutine(gotoLobby());
            }
        }

        /// <summary>
        /// Waits frame by frame while MatchLeavePolicy says to keep waiting for the save. It logs a
        /// warning if the save is still running when the wait ends.
        /// </summary>
        private IEnumerator waitForSaveBounded()
        {
            print("savingData...");
            float waited = 0f;
            // The policy decides from the save flag and the time waited so far.
            while (MatchLeavePolicy.KeepWaitingForSave(g.savingData, waited))
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
            if (g.savingData)
            {
                Debug.LogWarning("[GameManager] XP save still pending after " + waited.ToString("F1") +
                                 "s — leaving the room anyway (the save keeps running).");
            }
        }

        /// <summary>
        /// Waits for the save, then for the room to be left completely, and then reloads the same
        /// scene.
        /// </summary>
        private IEnumerator switchTeam()
        {
            yield return waitForSaveBounded();

            print("leaving room..");

            // There is no time limit here; it waits until the session is out of the room.
            while (NetworkSession.InRoom)
            {
                yield return null;
            }

            print("Switch Team!");

            SceneRouter.Reload(sceneName);
        }


        /// <summary>
        /// Waits for the save, then waits at least 0.45 unscaled seconds in total, then clears the
        /// callback targets and leaves for the lobby.
        /// </summary>
        private IEnumerator gotoLobby()
        {
            yield return waitForSaveBounded();

            // The first loop ends early if the room is left, and the second loop makes up the
            // remaining time. For example, leaving after 0.2 s means another 0.25 s of waiting.
            float flushed = 0f;
            while (NetworkSession.InRoom && flushed < 0.45f)
            {
                flushed += Time.unscaledDeltaTime;
                yield return null;
            }
            while (flushed < 0.45f)
            {
                flushed += Time.unscaledDeltaTime;
                yield return null;
            }

            // The callback targets are cleared so this GameManager no longer receives callbacks.
            // Awake creates the set again.
            NetworkSession.CallbackTargets = null;
            print("RESETING SendMonoMessageTargets to NULL");

            print("Loading Lobby..");
            SceneRouter.Leave();
        }

        /// <summary>
        /// Leaves, clears the callback targets and raises the QA disconnect event.
        /// </summary>
        public override void OnDisconnectedFromServer()
        {
            print("OnDisconnectedFromServer");
            LeaveRoom();
            NetworkSession.CallbackTargets = null;
            print("RESETING SendMonoMessageTargets to NULL");
            Zalritor.QA.GameEventRaiser.s?.RaiseDisconnected();
        }


        /// <summary>
        /// Unlike the other places that set it, this overwrites any earlier disconnect cause.
        /// </summary>
        public override void OnConnectFailed(DisconnectCause cause)
        {
            phpLogin.disconnectCause = "FailedToConnect: " + cause;
            print("OnConnectFailed: " + cause);
        }

        /// <summary>
        /// Also overwrites the stored cause.
        /// </summary>
        public override void OnConnectionFail(DisconnectCause cause)
        {
            phpLogin.disconnectCause = "ConnectionFail: " + cause;
            print("OnConnectionFail: " + cause);
        }

        /// <summary>
        /// Updates one entry in myProps and publishes the whole table. It does nothing when
        /// disabled, outside a room, in single player or without a local network player.
        /// </summary>
        public void setMyCustomProp(string propName, string propValue)
        {
            if (!enabled || !NetworkSession.InRoom)
            {
                return;
            }

            if (Game.isSinglePlayer)
            {
                return;
            }

            NetworkPlayer netPlayer = NetworkSession.LocalPlayer;
            if (netPlayer == null)
            {
                return;
            }

            // Relies on startClient having created myProps.
            myProps[propName] = propValue;
            netPlayer.SetCustomProperties(myProps);
        }


        /// <summary>
        /// Copies the published result properties of every remote player into its Player object.
        /// The local client is skipped.
        /// </summary>
        public void readAllPlayerBattleProps()
        {
            foreach (Player player in g.getAllPlayers())
            {
                if (!player.isClient && player.netPlayer)
                {
                    player.netPlayer.readBattleResultProps();
                }
            }
        }

        /// <summary>
        /// Clears the result counters of every player.
        /// </summary>
        public void resetAllPlayerBattleProps()
        {
            foreach (Player player in g.getAllPlayers())
            {
                resetMyBattleProps(player);
            }
        }

        /// <summary>
        /// Zeroes the result counters. For the local client it also clears the XP-saved flag and
        /// republishes zeroed properties when a network player exists.
        /// </summary>
        void resetMyBattleProps(Player player)
        {
            player.resetXPearned();
            player.killsWon = 0;
            player.deathsDone = 0;
            player.flagsWon = 0;
            player.goalsWon = 0;

            if (player.isClient)
            {
                // Cleared so the next round's XP can be saved again.
                player.savedClientXP = false;
                myProps["xpEarned"] = "0";
                myProps["killsWon"] = "0";
                myProps["deathsDone"] = "0";
                if (GameData.s.settings.isSoccarGame)
                {
                    myProps["goalsWon"] = "0";
                }

                myProps["flagsWon"] = "0";

                // Without a local network player, the local values are still reset but nothing is
                // published.
                NetworkPlayer netPlayer = NetworkSession.LocalPlayer;
                if (netPlayer == null)
                {
                    return;
                }

                netPlayer.SetCustomProperties(myProps);

                print("*** resetMyProps ***");
            }
        }

        /// <summary>
        /// Publishes one int room property. A publish is skipped when the same int is already
        /// stored, and a value that is not an int is simply overwritten.
        /// </summary>
        public void setMyRoomProp(string propName, int propValue)
        {
            if (NetworkSession.Room == null) return;
            object existingValue = NetworkSession.Room.CustomProperties[propName];
            if (existingValue is int existingIntValue && existingIntValue == propValue)
            { return; }

            NetworkSession.Room.CustomProperties[propName] = propValue;
            NetworkSession.Room.SetCustomProperties(NetworkSession.Room.CustomProperties);
        }

        /// <summary>
        /// Starts the results display as a coroutine.
        /// </summary>
        public void doShowResults(string resultsMsg)
        {
            StartCoroutine(showResults(resultsMsg));
        }

        /// <summary>
        /// Shows the results, counts down the wait between rounds and then always starts the next
        /// round. Errors in the display are caught so they cannot stop that.
        /// </summary>
        public IEnumerator showResults(string resultsMsg)
        {
            if (sortedPlayerListResults == null)
            {
                Debug.LogError("showResults: sortedPlayerListResults==null — rows will be empty, round still advances.");
            }

            // Chooses between the React results overlay and the in-scene ResultsScreen.
            bool showReactResults = Zalritor.UI.ReactUiSystem.PreferReactResults();

            float showTimePerRound = GameData.s.settings.waitBetweenRounds;

            // Whole seconds shown, rounded up, and never below 0. For example, 7.5 shows 8.
            g.countdownToNextRound = Mathf.Max(0, Mathf.CeilToInt(showTimePerRound));

            try
            {
                // React mode forces the overlay on, sets the headline and hides the in-scene
                // screen.
                if (showReactResults)
                {
                    Zalritor.UI.ReactUiSystem.SetResultsOverlayForced(true);
                    Zalritor.UI.UwbDesktopUiHost.RefreshOverlayVisibility();
                    Zalritor.UI.GameUIBridge.s?.SetResultsHeadline(resultsMsg);
                    if (ResultsScreen.s == null)
                    {
                        ResultsScreen.s = FindFirstObjectByType<ResultsScreen>(FindObjectsInactive.Include);
                    }
                    if (ResultsScreen.s != null)
                    {
                        ResultsScreen.s.gameObject.SetActive(false);
                    }
                }
                else
                {
                    // The in-scene screen is looked up, inactive objects included, when no
                    // instance is registered.
                    if (ResultsScreen.s == null)
                    {
                        ResultsScreen.s = FindFirstObjectByType<ResultsScreen>(FindObjectsInactive.Include);
                    }
                    if (ResultsScreen.s != null)
                    {
                        ResultsScreen.s.gameObject.SetActive(true);
                        ResultsScreen.s.ShowResultMsg(g.winningTeam, resultsMsg);
                    }
                    else
                    {
                        Debug.LogError("showResults: no ResultsScreen in scene — skipping scoreboard; round still advances.");
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("showResults: scoreboard display failed — round still advances. " + ex);
            }

            // Counts down in steps of one real second. For example, 5 shows 5 down to 1 over about
            // 5 s, and 7.5 runs 8 times from 7.5 to 0.5.
            while (showTimePerRound > 0)
            {
                g.countdownToNextRound = Mathf.CeilToInt(showTimePerRound);

                if (!showReactResults && ResultsScreen.s && ResultsScreen.s.countdownTxt)
                {
                    ResultsScreen.s.countdownTxt.text = (
                        "Next Round In: " + showTimePerRound + " seconds...");
                }
                // React mode pushes the new countdown to the UI each second.
                if (showReactResults) Zalritor.UI.GameUIBridge.s?.PublishNow();

                // Real time, so the countdown runs even when the time scale is zero.
                yield return new WaitForSecondsRealtime(1);
                showTimePerRound -= 1;
            }

            // Set to 0 once the countdown is over.
            g.countdownToNextRound = 0;

            if (ResultsScreen.s && ResultsScreen.s.countdownTxt)
            {
                ResultsScreen.s.countdownTxt.text = ("");
            }

            //stop fireworks
            if (g.winningBase)
            {
                // The reset runs only when the winning base has a Fireworks child with a
                // FinishBox.
                Transform fireworksTF = g.winningBase.transform.Find("Fireworks");
                FinishBox finishBoxScript = fireworksTF ? fireworksTF.GetComponent<FinishBox>() : null;
                if (finishBoxScript)
                {
                    finishBoxScript.reset();
                }
            }

            // The in-scene screen is hidden in both modes.
            if (ResultsScreen.s)
            {
                ResultsScreen.s.gameObject.SetActive(false);
            }

            // React cleanup errors are caught so the next round still starts.
            try
            {
                if (showReactResults)
                {
                    Zalritor.UI.ReactUiSystem.SetResultsOverlayForced(false);
                    Zalritor.UI.UwbDesktopUiHost.RefreshOverlayVisibility();
                }
                Zalritor.UI.GameUIBridge.s?.ClearResults();
            }
            catch (Exception ex)
            {
                Debug.LogError("showResults: React results cleanup failed — round still advances. " + ex);
            }

            // Reached on every path through this coroutine.
            g.beginNextRound();
        }

        /// <summary>
        /// Empty in this class; subclasses can override it.
        /// </summary>
        public virtual void finish()
        {
        }

        /// <summary>
        /// Handles a flag capture by the local client. It drops captures during Results and within
        /// 5 s of the last one, tells other clients, updates the team flag count and awards the
        /// flag XP bonus.
        /// </summary>
        public void ClientWonFlag()
        {
            if (g.gameState == GameState.Results)
            {
                db.log("IGNORING: flagWon from client because GameState==Results");
                return;
            }

            if (Time.time - timeOfPrevClientWonFlag < 5f)
            {
                db.log("ABORTED FlagWon too fast!");
                return;
            }

            // The throttle time is updated only for captures that are accepted.
            timeOfPrevClientWonFlag = Time.time;
            string flagWonMsg = g.client.nickname + " captured the flag!";
            if (Game.isMultiplayer)
            {
                db.log("Client SENDING flagWon to Others..");
                // Other clients receive the capturer's network id and the message.
                g.client.netPlayer.NetworkView.SendRpc("RPCflagWon", RpcTarget.Others, new object[] { g.client.networkId, flagWonMsg });
            }

            g.inform(flagWonMsg, 5f);
            // The capturer's team becomes the winning team.
            g.winningTeam = g.client.teamName;
            g.flagCaptured(g.client.curEntity);
            // Only "red" and "blue" change a team flag count.
            if (g.winningTeam == "red")
            {
                g.teamRedFlags++;
            }
            else if (g.winningTeam == "blue")
            {
                g.teamBlueFlags++;
            }

            g.updateTeamStats();
            // Publishes the client's flagsWon value as a string.
            setMyCustomProp("flagsWon", g.client.flagsWon + "");

            // The bonus grows with the number of enemy players.
            int enemyCount = g.getTeamEnemies(g.client).Length;
            if (BotManager.s && BotManager.s.bots != null && BotManager.s.bots.Count > 0)
            {
                // When bots exist, the enemy count is limited to between 1 and a quarter of the
                // bot count, rounded down. For example, 8 bots and 5 enemies give 2.
                enemyCount = Mathf.Clamp(enemyCount, 1, Mathf.FloorToInt(BotManager.s.bots.Count / 4f));
            }

            // For example, a coefficient of 10 and 2 enemies give floor(10 * 3) = 30.
            int xpBonus = Mathf.FloorToInt(GameData.s.settings.flagWinBonusCoef * (enemyCount + 1));
            // The bonus is then scaled by the base-distance coefficient, the distance between
            // bases and the map's flag XP factor, and rounded.
            xpBonus = Mathf.RoundToInt(xpBonus * GameData.s.settings.distBetweenBasesFlagWinBonusCoef * g.distBetweenBases * GameData.s.curMapInfo.flagXPRewardCoef);
            // The global earn coefficient is applied last, with rounding.
            xpBonus = Mathf.RoundToInt(xpBonus * GameData.s.settings.earnXPcoef);
            g.client.addXPearned(xpBonus);
            // The displayed amount also has Game.xpCoef applied, while the XP added to the client
            // uses the unscaled bonus.
            informXPEarned(Mathf.FloorToInt(xpBonus * Game.xpCoef), "Flag");
            // The damage-since-capture counter restarts after each capture.
            g.client.damageICausedSinceCapture = 0f;
        }

        /// <summary>
        /// Master only. It clears a flag's owner only when the room still records the dropping
        /// player's network id as that owner.
        /// </summary>
        public void UpdateRoomPropDropFlag(Player droppingPlayer, string flagName)
        {
            if (droppingPlayer && NetworkSession.IsMasterClient)
            {
                // Owners are stored as network id strings, so the id is converted to text to
                // compare.
                if ((NetworkSession.Room.CustomProperties[NetworkPropertyKeys.FlagOwner(flagName)] as string) == (droppingPlayer.networkId + ""))
                {
                    db.log(flagName + " MASTERCLIENT: UpdateRoomPropDropFlag()");
                    updateRoomPropFlagOwner(flagName, null);
                }
            }
        }

        /// <summary>
        /// Writes the grabbing player's network id as text, or an empty string when grabPlayer is
        /// null, and publishes the whole room table.
        /// </summary>
        public void updateRoomPropFlagOwner(string flagName, Player grabPlayer)
        {
            db.log("I am MASTERCLIENT: " + flagName + " updateRoomPropFlagOwner: " + ((object)grabPlayer != null ? grabPlayer.nickname : null));

            if (grabPlayer)
            {
                print("grabPlayer: " + grabPlayer.nickname + ":" + grabPlayer.networkId);
                NetworkSession.Room.CustomProperties[NetworkPropertyKeys.FlagOwner(flagName)] = grabPlayer.networkId + "";
            }
            else
            {
                // An empty string means the flag is back without a carrier.
                NetworkSession.Room.CustomProperties[NetworkPropertyKeys.FlagOwner(flagName)] = "";
            }

            db.log(">>>> NetworkSession.Room.SetCustomProperties <<<<");
            NetworkSession.Room.SetCustomProperties(NetworkSession.Room.CustomProperties);
        }


        /// <summary>
        /// Logs flag owner changes carried in the room properties.
        /// </summary>
        public override void OnRoomPropertiesChanged(Zalritor.Net.NetworkProperties props)
        {
            // Only logs flag owner changes and updates nothing else in the game.
            if (props == null) return;
            // A missing key gives null, and concatenating it with "" turns that into an empty
            // owner.
            string blueOwner = props["flagOwner_blue"] + "";
            string redOwner = props["flagOwner_red"] + "";

            // Returns early when neither owner differs from the last values seen.
            if (redOwner == prev_flagOwner_red && blueOwner == prev_flagOwner_blue) return;

            // Owner names as this client sees them, for comparison in the logs.
            string blue = FlagManager.s.flagBlue.ownerPentity?.player.nickname;
            string red = FlagManager.s.flagRed.ownerPentity?.player.nickname;

            db.log("Flag Owners' RoomProps Updated!");

            if (blueOwner.Length > 0)
            {
                // Looks up the owner by its parsed network id. Text that cannot be parsed gives no
                // player.
                Player blueFlagOwner = int.TryParse(blueOwner, out int blueOwnerId) ? Game.s.getPlayerWithNetworkId(blueOwnerId) : null;
                string previousBlueFlagOwner = "BASE";
                // "BASE" stands for no previous owner.
                if (prev_flagOwner_blue.Length > 0)
                {
                    previousBlueFlagOwner = (prev_flagOwner_blue);
                }

                if (blueOwner != previousBlueFlagOwner)
                {
                    db.log("Blue Flag moving from " + previousBlueFlagOwner + " to: " + blueFlagOwner?.nickname + ".  According to me the current owner was: " + blue);
                }
                else
                {
                    db.log("Blue Flag owner " + previousBlueFlagOwner + " has NOT changed from: " + blueFlagOwner?.nickname + ".  According to me the current owner is: " + blue);
                }
            }

            if (redOwner.Length > 0)
            {
                Player redFlagOwner = int.TryParse(redOwner, out int redOwnerId) ? Game.s.getPlayerWithNetworkId(redOwnerId) : null;
                string previousRedFlagOwner = "BASE";
                if (prev_flagOwner_red.Length > 0)
                {
                    previousRedFlagOwner = (prev_flagOwner_red);
                }

                if (redOwner != previousRedFlagOwner)
                {
                    db.log("Red Flag moving from " + previousRedFlagOwner + " to: " + redFlagOwner?.nickname + ".  According to me the current owner was: " + red);
                }
                else
                {
                    db.log("Red Flag owner " + previousRedFlagOwner + " has NOT changed from: " + redFlagOwner?.nickname + ".  According to me the current owner is: " + red);
                }
            }

            // Logs when both flags are without owners.
            if (redOwner.Length == 0 && blueOwner.Length == 0)
            {
                db.log("Neither Flag has an Owner Now!");
            }


            // Stored only after logging, so the next call compares against these values.
            prev_flagOwner_blue = blueOwner;
            prev_flagOwner_red = redOwner;
        }
        /// <summary>
        /// The last owner strings seen, starting empty.
        /// </summary>
        private string prev_flagOwner_blue = "";
        private string prev_flagOwner_red = "";


        /// <summary>
        /// A player's result fields (kills/xp/deaths/flags/goals) copied at a point in time,
        /// keyed by actor id in the results roster.
        /// </summary>
        private sealed class ResultPlayerSnapshot
        {
            /// <summary>
            /// The actor id is the roster key and breaks ties in the result sort.
            /// </summary>
            public int actorId;
            public string name;
            public string teamName;
            public int curXP;
            public int xpEarned;
            public int flagsWon;
            public int killsWon;
            public int deathsDone;
            public int goalsWon;
            public bool isClient;

            /// <summary>
            /// Copies the player's values at call time, and a null nickname or team becomes an
            /// empty string.
            /// </summary>
            public static ResultPlayerSnapshot From(Player player)
            {
                return new ResultPlayerSnapshot
                {
                    actorId = player.actorID,
                    name = player.nickname ?? "",
                    teamName = player.teamName ?? "",
                    curXP = player.curXP,
                    xpEarned = player.getXPearned(),
                    flagsWon = player.flagsWon,
                    killsWon = player.killsWon,
                    deathsDone = player.deathsDone,
                    goalsWon = player.goalsWon,
                    isClient = player.isClient
                };
            }
        }
    }
}
