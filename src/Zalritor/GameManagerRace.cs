/*
 * Runs a race match on top of GameManager. Start creates the network room when hosting or in
 * single player, or joins it by name otherwise, and then starts connectToRoom. startGame publishes
 * the local player's properties, spawns the client car and settles a shared countdown start time.
 * It then places the start and finish objects at the first path point and runs startRaceCountdown,
 * which drives the stoplight and clock and releases the car. At the end, finish and
 * sortThePlayerList refresh one CarInfo object per car from network player properties and sort
 * them by rank into result rows, while Update logs out a player left idle during the race.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using Zalritor;
using Zalritor.Net;
using System;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

namespace Zalritor {
    public class GameManagerRace:GameManager{ 

        [Space(20)]
        [Header("Race")]
        public int totalLaps=1;


        [Space(10)]
        public int           numBotLookAheadPathPoints = 12;
        public float         baseBotSpeedCoef          = 4f;
        public float         botSpeedSeparation        = 0.2f;
        /// <summary>
        /// Set in Awake, so the most recently awakened race manager is the one reached through
        /// GameManagerRace.s.
        /// </summary>
        public static GameManagerRace s;
        public                                                                GameObject raceFinishObj;
        public                                                                GameObject raceStartObj;

        [Space(10)]
        public int                bgResultsRace_Xsep             = 60;
        public int                bgResultsRace_Xpos             = 20;
        public int                returnToLobbyYPos              = -100;
        private FinishBox         finishBox;
        public  Stoplight         stoplight;
        /// <summary>
        /// Starts far above any real countdown, so the first whole second computed in the countdown
        /// loop is always lower and gets recorded and published.
        /// </summary>
        private int               raceCountdownSecondsLeft       = 999999;
        /// <summary>
        /// Grid spacing used by getStartTF: the sideways offset for each slot, with rows spaced
        /// twice this distance forward.
        /// </summary>
        public  int               lineUpDistSep                  = 15;
        public  float             botDifficultyCoef              = 0.2f;
        public  Texture           bgResultsRace;
        public  Texture           lobbyBtnImg;
        public  int               bgResultsRace_Ypos;
        /// <summary>
        /// Kept between calls to sortThePlayerList, so later calls merge new CarInfo objects into
        /// it instead of starting over.
        /// </summary>
        private CarInfo[]         sortedCarInfoList;
        public  GUIStyle          activeStyle;
        /// <summary>
        /// Counts calls to getStartTF and picks the grid slot, so each caller gets the next
        /// position.
        /// </summary>
        private int               startPosNum;
        private Vector3           startPos;

        void Awake() {
            base.Awake();
            s=this;
        }
        
        void Start() {

            base.doStart();
            //First create the room, then begin another coroutine.
            if(Game.isSinglePlayer || GameData.s.choices.isHost) { 
                NetworkProperties customRoomProperties = new NetworkProperties();
                customRoomProperties.Add("levelName",              GameManager.s.sceneName);
                // The version string depends on whether the chosen room requires a minimum level
                // above zero.
                customRoomProperties.Add("netVersion",             GameData.s.curMapInfo.GetNetVersion(GameData.s
                                                                       .choices
                                                                       .chosenRoomMinLevel > 0));
                customRoomProperties.Add("kills",                  0);
                // Stored as a double so the (double) casts on other clients succeed; 0 means the
                // master has not published a start time yet, which startRaceCountdown polls for.
                customRoomProperties.Add("startTimeRaceCountdown", 0.0d);
                // The room begins in Countdown; a client joining later checks this in startGame
                // and leaves if the race has moved on.
                customRoomProperties.Add("curGameState",           (int)GameState.Countdown);
                customRoomProperties.Add("countdownToRace",        -1);
                customRoomProperties.Add("totalTimeRaceCountdown", GameData.s.settings.totalTimeRaceCountdown);

                // Only these three properties are exposed in the lobby listing; countdownToRace is
                // updated each second by the master during the countdown.
                string[] roomPropsLobby = {"levelName", "countdownToRace", "netVersion"};
                int      maxPlayers     = GameData.s.settings.maxPlayersPerRoom;


      

                if(!Game.isSinglePlayer) { 
                RoomOptions roomOptions = new RoomOptions()
                                              {
                                                  CustomRoomProperties         = customRoomProperties,
                                                  CustomRoomPropertiesForLobby = roomPropsLobby,
                                                  MaxPlayers                   = (byte)maxPlayers
                                              };


                NetworkSession.CreateRoom(roomName: GameData.s.chosenRoomName, roomOptions: roomOptions, lobby: TypedLobby.Default);
                }

            } else {
                NetworkSession.JoinRoom(GameData.s.chosenRoomName);    
            }

            // Started in all three cases (host, joiner and single player), after the create or
            // join request has been issued.
            StartCoroutine(connectToRoom());
        }

        public override void startGame() {
            print("GameManagerRace:StartGame()");

            // All values are strings; updateCarInfoNetworkPlayers parses them back with int.Parse
            // and double.Parse, so the numeric ones must stay numeric strings. A rankWon of 999
            // means the player has no rank yet.
            myProps = new NetworkProperties()
                          {
                              {"xpEarned", "0"},
                              {"killsWon", "0"},
                              {"rankWon", "999"},
                              {"rankWonElapsedTime", "0"},
                              {"xp", phpLogin.curXP.ToString()??""},
                              {"login", phpLogin.formLogin??""},
                              {"nickname", phpLogin.formNickname??""},
                              {"upgrades", phpLogin.getUpgradesTxt()},
                              {"avatarConfig", PlayerPrefs.GetString(MTAvatar.prefName)}
                          };
                
     

            NetworkSession.LocalPlayer.SetCustomProperties(myProps);

			// chosenCarNum is 1-based and indexes carPrefabs at chosenCarNum - 1; with 3 prefabs,
			// a value of 4 gives index 3, which is out of range, so the car falls back to 1, as
			// does a value of 0.
			if(Game.chosenCarNum - 1 >= GameData.s.settings.carPrefabs.Length) {
                print(">>>>>>>>>>>>>>>>>>>>>>>> WARNING :  chosenCar does not exist!");
				Game.chosenCarNum = 1;
			}
			if(Game.chosenCarNum == 0) {
				Game.chosenCarNum = 1;
			}

            startClient("red");
            // The local car gets its CarInfo right away so that getCarByActorID can find it when
            // results are gathered.
            createCarInfoFor(g.client.drivingCar);

            // Single player counts from local Time.time; in multiplayer the master stores its
            // network time in the room, so every client computes the same countdown from one start
            // value.
            if(Game.isSinglePlayer) {
                g.startTimeRaceCountdown = Time.time;
            } else {
                if(NetworkSession.IsMasterClient) {
                    g.startTimeRaceCountdown                                              = NetworkSession.Time;
                    // Writes into the room's property table and then pushes the whole table back
                    // to the room.
                    NetworkSession.Room.CustomProperties[key: "startTimeRaceCountdown"]   =  g.startTimeRaceCountdown;
                    NetworkSession.Room.SetCustomProperties(propertiesToSet: NetworkSession.Room.CustomProperties);
                } else {
                    g.startTimeRaceCountdown = (double)NetworkSession.Room.CustomProperties[key: "startTimeRaceCountdown"];
                    // A client that arrives after the room has left Countdown cannot join the race
                    // in progress, so it leaves the room.
                    if((GameState)NetworkSession.Room.CustomProperties[key: "curGameState"] != GameState.Countdown) {
                        print("PROBLEM:  Mode is NOT countdown .. assume Race Already Started - Go Back To Lobby");
                        LeaveRoom();
                       
                    }
                }
            }

            // Start and finish objects are placed at the same point, the first path point, facing
            // the client car's rotation.
            Instantiate(original: raceStartObj, g.paths.points[0].position, g.client.tf.rotation);
            GameObject finishObj = Instantiate(original: raceFinishObj, g.paths.points[0].position, g.client.tf.rotation);
            finishBox = finishObj.GetComponentInChildren<FinishBox>();
            // Free roam skips the countdown and starts the car at once.
            if(Game.chosenPhase == Game.kPhaseFreeRoam) {
                g.client.gameObject.GetComponentInChildren<NetCar>().startRace();
                return;
            }
            StartCoroutine(startRaceCountdown());
            
        }

        /// <summary>
        /// Each call makes a new GameObject at the first path point and offsets it by slot number.
        /// Odd slots go left and even slots go right; slots 3 and 4 move 2 spacings forward, and
        /// slots 5 and 6 move 4. With lineUpDistSep 15, slot 4 ends up 15 to the right and 30
        /// forward. From the seventh call on, no case matches and the position stays on the path
        /// point.
        /// </summary>
        public Transform getStartTF() {
            startPosNum++;
            Transform tf = new GameObject("startPos " + startPosNum).transform;
            tf.position = Paths.s.points[0].position;
            tf.rotation = Paths.s.points[0].rotation;
            // tf.right and tf.forward below come from the rotation just copied, so the grid lines
            // up with the track direction at the first point.
            Vector3 pos = tf.position;
			switch(startPosNum) {
			case 1:
				pos -= tf.right * lineUpDistSep;
				break;
			case 2:
				pos += tf.right * lineUpDistSep;
				break;
			case 3:
				pos -= tf.right * lineUpDistSep;
				pos += tf.forward * lineUpDistSep * 2;
				break;
			case 4:
				pos += tf.right * lineUpDistSep;
				pos += tf.forward * lineUpDistSep * 2;
				break;
			case 5:
				pos -= tf.right * lineUpDistSep;
				pos += tf.forward * lineUpDistSep * 4;
				break;
			case 6:
				pos += tf.right * lineUpDistSep;
				pos += tf.forward * lineUpDistSep * 4;
				break;


			}
			tf.position = pos;
			return tf;
        }

        public override void finish() {

			// The finish box is only found in startGame, so a finish before that skips it and only
			// sorts the results.
			if(finishBox) {
				finishBox.finish();
			}
                
            sortThePlayerList();
        }

        IEnumerator startRaceCountdown() {

            // The car stays frozen until StartRace calls stopFreezeMode.
            g.client.drivingCar.startFreezeMode();
            g.carCam.startCam();
            float totalTimeRaceCountdown = GameData.s.settings.totalTimeRaceCountdown;
            // A lone racer, whether in single player or with at most one player in the room, gets
            // a fixed 6-second countdown instead of the configured one.
            if(Game.isSinglePlayer || NetworkSession.PlayerCount <= 1) { totalTimeRaceCountdown = 6f; }

            StartCoroutine(g.setGameState(GameState.Countdown));

            // Polls every 0.1 s until a nonzero start time exists. The master takes its network
            // time once it is positive and publishes it, while other clients read it from the room
            // and keep waiting while the room is null or the value is still 0.
            while(g.startTimeRaceCountdown == 0) {
                if(Game.isSinglePlayer) {
                    g.startTimeRaceCountdown = Time.time;
                } else {
                    if(NetworkSession.IsMasterClient) {
                        g.startTimeRaceCountdown = NetworkSession.Time;
                        if(g.startTimeRaceCountdown > 0) {
                            print("__NEW startTime:" + g.startTimeRaceCountdown);
                            NetworkSession.Room.CustomProperties["startTimeRaceCountdown"] = g.startTimeRaceCountdown;
                            NetworkSession.Room.SetCustomProperties(NetworkSession.Room.CustomProperties);
                            break;
                        }
                    } else {
                        if(NetworkSession.Room != null) {
                            g.startTimeRaceCountdown = (double)NetworkSession.Room.CustomProperties[key: "startTimeRaceCountdown"];
                        } else {
                            g.startTimeRaceCountdown = 0;
                        }
                        if(g.startTimeRaceCountdown > 0) {
                            break;
                        }
                    }
                    
                }

                yield return new WaitForSeconds(0.10f);
            }


            // Ticks every 0.01 s until the race starts, or in multiplayer until the connection
            // drops.
            while(!raceStarted && (Game.isSinglePlayer || NetworkSession.IsConnected)) {
                if(Game.isSinglePlayer) {
                    g.elapsedTime = Time.time - g.startTimeRaceCountdown;
                } else {
                    g.elapsedTime = NetworkSession.Time - g.startTimeRaceCountdown;
                }

                
                // Example: with a 10-second countdown and 3.4 s elapsed, 6.6 s are left and
                // curSecondsLeft is 6; the value is recorded only when it first drops to a new
                // whole second.
                g.curTimeLeft =                     totalTimeRaceCountdown - g.elapsedTime;
                int      curSecondsLeft = Mathf.FloorToInt((float)g.curTimeLeft);
                if(curSecondsLeft < raceCountdownSecondsLeft) {
                    raceCountdownSecondsLeft = curSecondsLeft;
                    
                    if(Game.isMultiplayer) {
                        if(NetworkSession.IsMasterClient) {
                            // Only the master publishes the count, so the lobby listing shows one
                            // authoritative value.
                            setMyRoomProp("countdownToRace", raceCountdownSecondsLeft);
                        }
                    }
                    
                }
                if(stoplight != null) {
                    
                    // The flag girl appears at 6 s left and the lights at 3 s. Each starts only
                    // once because startFlagGirl and startCountdown set their flags before
                    // returning or yielding.
                    if(!stoplight.isFlagGirlActive && g.curTimeLeft <= 6) {
                        stoplight.startFlagGirl();
                    }
                    
                    if(!stoplight.isActive && g.curTimeLeft <= 3) {
                        StartCoroutine(stoplight.startCountdown());
                    }
                } else {
                    print("WARNING! stoplight is null!");
                }
                // The race starts with under one second left, which is when the clock's floor
                // value would read 0.
                if(g.curTimeLeft < 1) {
                               print("----------------------------------------------------");
                               print("Start Race!");
                               raceStarted = true;
                    // The master or a single player starts its own car here. Another client starts
                    // its car here only if its clock already shows more than a second past the
                    // start; either way the loop ends, because raceStarted is now true.
                    if(Game.isSinglePlayer || NetworkSession.IsMasterClient || g.curTimeLeft < -1) {
                        g.client.gameObject.GetComponentInChildren<NetCar>().startRace();
                    }

                    CanvasGame.s.txtClock.text = "";
                    // Clamped so that code reading curTimeLeft after the start sees 0 rather than
                    // a negative value.
                    g.curTimeLeft              = 0;
                    yield break;

                } else {
                    CanvasGame.s.txtClock.text = Game.getClockTxt((float)g.curTimeLeft);
                }
                yield return new WaitForSeconds(0.01f);
            }

        }

        /// <summary>
        /// Set once by the countdown loop and never reset here, so the countdown runs only to the
        /// first start.
        /// </summary>
        bool raceStarted;

        /// <summary>
        /// Spawns the client car as "red" (startGame has spawned it already) and releases it from
        /// the countdown's freeze, spawns the bots, then switches the state to Racing.
        /// </summary>
        public void StartRace() {
            print("GameManagerRace:StartRace() > startClient() , startSpawnBots()");

            startClient("red");
            g.client.curEntity.stopFreezeMode();
            botManager.startSpawnBots();
            StartCoroutine(g.setGameState(GameState.Racing));
        }


        /// <summary>
        /// Kill-all phases and later earn no rank points. Otherwise a rank from 1 to
        /// maxPlayersPerRoom - 1 earns totalRacers - rank + 1, so with 6 racers first place earns 6
        /// and second earns 5. Any other rank earns 0, and a negative result, from a rank above
        /// totalRacers + 1, is clamped to 0.
        /// </summary>
        public override int getMyRankPointsEarned(int rankWon) {
        print("getMyRankPointsEarned for RANK:"+rankWon);

            int rankPoints = 0;

			if(Game.chosenPhase >= Game.kPhaseKillAll) {
				print("Game.chosenPhase="+Game.chosenPhase+", so No Rank Points Earned!");
				return 0;
			}

			if( rankWon > 0 && rankWon < GameData.s.settings.maxPlayersPerRoom) {

                rankPoints =  Game.totalRacers - rankWon + 1;
                print("Game.totalRacers:"+Game.totalRacers);
                print("SO rankPoints="+rankPoints);

            } else {
                print("getMyRankPointsEarned:WARNING rankWon is either 0, or "+rankWon+" >=GameData.s.settings.maxPlayersPerRoom:"+GameData.s.settings.maxPlayersPerRoom);
            }

            if(rankPoints < 0) {
                print("WARNING: points<0 so defaulting to 0");
                rankPoints = 0;
            }
            print("rankPoints=" + rankPoints);
            return rankPoints;
        }

        /// <summary>
        /// One CarInfo object per car, keyed by the player's actorID. It is found again later by
        /// scanning the scene.
        /// </summary>
        void createCarInfoFor(mgCar _car) {
            GameObject ciObj = new GameObject("CarInfo"+_car.player.nickname);
            
            CarInfo ci       = ciObj.AddComponent<CarInfo>();
            ci.actorID = _car.player.actorID;
            print("createCarInfoFor: networkId="+ciObj.GetComponent<CarInfo>().actorID);

        }

        /// <summary>
        /// Copies the car's and its player's race stats into the matching CarInfo, which is looked
        /// up by actorID.
        /// </summary>
        public void updateCarInfo(mgCar _car) {
            print("========= updateCarInfo ============"+_car.player.actorID);
            CarInfo ci = getCarByActorID(_car.player.actorID);
            ci.killsWon = _car.player.killsWon;
            ci.rankWon = _car.rankWon;
            ci.rankWonElapsedTime = _car.rankWonElapsedTime;
            ci.xpEarned = _car.player.xpEarned;
            ci.curXP = _car.player.curXP;
            ci.curLevel = _car.player.curLevel;
            ci.nickname = _car.player.nickname;
            ci.isBot = _car.player.isBot;
            ci.isClient = _car.player.isClient;

        }

        /// <summary>
        /// Scans every CarInfo in the scene and returns the first one with this actorID, or null if
        /// none matches.
        /// </summary>
        CarInfo getCarByActorID(int actorID) {
            CarInfo[] carInfos = FindObjectsOfType(typeof(CarInfo)) as CarInfo[];
            foreach(CarInfo ci in carInfos) {
                if(actorID == ci.actorID) {
                    return ci;
                }
            }
            return null;

        }


        /// <summary>
        /// For each network player that has a car, this makes sure a CarInfo exists. The local
        /// car's values are copied straight from the car; a remote car's values come from its
        /// string properties.
        /// </summary>
        void updateCarInfoNetworkPlayers() {
            print("--------------updateCarInfoNetworkPlayers()----------------");
            print("NetworkSession.Players.Count="+NetworkSession.Players.Length);

            foreach(NetworkPlayer player in NetworkSession.Players) {

				// A missing property defaults to 0 kills and rank 999; a present one must parse as
				// an integer string.
				int killsWon = player.CustomProperties["killsWon"] != null ? int.Parse((string)player.CustomProperties["killsWon"]) : 0;
                int rankWon = player.CustomProperties["rankWon"] != null ? int.Parse((string)player.CustomProperties["rankWon"]) : 999;
                
                mgCar car = g.getPlayerWithActorID(player.ActorId).drivingCar;
                if(car != null) {

                    if(getCarByActorID(player.ActorId)==null) {
                        createCarInfoFor(car);
                    }
                    
                    if(car.player.isClient) {
                         //Update the car from here .. rankWon, rankWonElapsedTime ... Obviously this is the more accurate
                         //information since it comes from the car itself rather than the propagated NetworkProperties.
                        updateCarInfo(car);
                    } else {
                        
                        // Reset before reading, so a property that is missing now does not leave
                        // an older value on the remote car.
                        car.player.killsWon = 0;
                        car.rankWon = 999;

                        if(player.CustomProperties["killsWon"] != null) {
                            car.player.killsWon = killsWon;
                        }
                        if(player.CustomProperties["rankWon"] != null) {
                            car.rankWon = rankWon;
                        }

                        if(player.CustomProperties["rankWonElapsedTime"] != null) {
                            car.rankWonElapsedTime = double.Parse((string)player.CustomProperties["rankWonElapsedTime"]);
                        }

                        if(player.CustomProperties["xpEarned"] != null) {
                            car.player.xpEarned = int.Parse((string)player.CustomProperties["xpEarned"]);
                        }
                        
                        if(player.CustomProperties["xp"] != null) {
                            // Total XP is the stored base xp plus this race's xpEarned; xp "1200"
                            // with 50 earned gives 1250, and the level is assigned from that
                            // total.
                            car.player.curXP = int.Parse((string)player.CustomProperties["xp"]) + car.player.xpEarned;
                        }
                        car.player.assignLevel(car.player.curXP);

                        updateCarInfo(car);
                    }
                }

            }

        }


        public override void sortThePlayerList() {
            if(Game.isMultiplayer) {
                updateCarInfoNetworkPlayers();   //Update manually
            }

            int      i = 0;
            // The first call takes every CarInfo in the scene; later calls Union it in, which adds
            // new objects without duplicating ones already held.
            if(sortedCarInfoList != null && sortedCarInfoList.Length > 0) {
                print("APPENDING sortedPlayerList, count is now:" + sortedCarInfoList.Length);

                sortedCarInfoList = sortedCarInfoList.Union((FindObjectsOfType(typeof(CarInfo)) as CarInfo[])).ToArray();
            } else {
                print("ALERT! sortedPlayerList has no information yet, so creating one based on typeof(CarInfo)'s in the room!");
                sortedCarInfoList = FindObjectsOfType(typeof(CarInfo)) as CarInfo[];
            }


            // Sorts by ascending rankWon, so unranked cars (999) go last: ranks 2, 999, 1 become
            // 1, 2, 999.
            Array.Sort(array: sortedCarInfoList, comparer: new CarInfoPlayerCompare());
            sortedPlayerListResults = new NetworkProperties[sortedCarInfoList.Length];
            i                       = 0;
            foreach(CarInfo car in sortedCarInfoList) {

                // Earned XP is scaled by Game.xpCoef and floored: 37 with a coefficient of 1.5
                // gives 55. The total column shows this same value.
                int    xpEarned    = Mathf.FloorToInt(car.xpEarned * Game.xpCoef);
                string name        = car.nickname;
                string killsWon    = car.killsWon+"";
                string rankWonElapsedTime= car.rankWonElapsedTime+"";
                string xpDisplay   = "+" + xpEarned;
                int    xpTotal     = xpEarned;
                string levelString = car.curLevel + "";

                sortedPlayerListResults[i] = new NetworkProperties();
                sortedPlayerListResults[i]["name"] = name;
                sortedPlayerListResults[i]["rankWonElapsedTime"] = rankWonElapsedTime;

                // Bot rows keep only name, finish time and isClient; the kills, xp, total and
                // level columns are left out.
                if(!car.isBot) {

                    sortedPlayerListResults[i]["kills"] = killsWon;
                    sortedPlayerListResults[i]["xp"] = xpDisplay;
                    sortedPlayerListResults[i]["total"] = xpTotal + "";
                    sortedPlayerListResults[i]["level"] = levelString;

                }
               
                // isClient is stored as a bool, while every other column is a string.
                sortedPlayerListResults[i]["isClient"] = car.isClient;

                i++;
            }
        }

        void Update() {
            if(g.gameState == GameState.Racing) {
                if(NetworkSession.Room != null && g.hasClient) { 
                    // Once the client has been idle longer than inactivityLogout seconds, a
                    // further 10-second countdown runs. With inactivityLogout 60 and 63.2 s idle,
                    // ceil(70 - 63.2) = 7. The warning shows only when the whole-second value
                    // changes, and the player leaves the room once it reaches 0.
                    if(Time.time - g.client.timeOfLastActivity > inactivityLogout) {
                        logoutCountdown = Mathf.CeilToInt(inactivityLogout + 10 - (Time.time-g.client.timeOfLastActivity));
                        if(logoutCountdown != prevLogoutCountdown) {
                            if(logoutCountdown > 0) {
                                g.inform("[INACTIVE] You will be logged out in:"+logoutCountdown);
                            } else {
                                LeaveRoom();
                            }
                            prevLogoutCountdown = logoutCountdown;
                        }
                    } 
                }    
            }    
        }

        /// <summary>
        /// Orders by rankWon through subtraction: the result is negative when X has the better
        /// (lower) rank, zero when ranks are equal.
        /// </summary>
        public class CarInfoPlayerCompare:Comparer<CarInfo> {
            public override int Compare(CarInfo playerX, CarInfo playerY) {
                return playerX.rankWon - playerY.rankWon;
            }
        }

    }
}
