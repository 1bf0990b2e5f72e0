/*
 * Runs the multiplayer lobby menu: switching tabs, listing joinable rooms, fetching leaders and
 * news over HTTP, and joining or creating a room, which ends by loading the Garage or the chosen
 * map scene. Room and map choices live in GameData.s.choices, so other code reads the same
 * selection. Start sets up a one-second updateGUI tick that shows the panel for the current tab
 * and calls updateRoomListing. updateRoomListing reuses existing room buttons and destroys the
 * ones it no longer needs. Every scene change goes through enterScene and startLoadScene, which
 * may download map content first; if entry fails, the lobby is unblocked so the player can retry
 * or cancel from the download controls.
 */
namespace Zalritor
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using Zalritor.MapContent;
    using Zalritor.Net;
    using UnityEngine;
    using UnityEngine.Networking;
    using UnityEngine.UI;

    public class MainMenu : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so it refers to the most recently awakened instance.
        /// </summary>
        public static MainMenu s;
        /// <summary>
        /// Set when a scene entry begins and cleared only by unblockLobbyAfterFailedEntry; while
        /// true, enterScene and RetryMapDownload do nothing.
        /// </summary>
        private bool loadingScene;
        private bool holdingShiftDown = false;
        /// <summary>
        /// Current tab name; updateGUI and updateRoomListing compare it against "Lobby", "Find",
        /// "Leaders", "News" and "CreateRoom".
        /// </summary>
        private string menuMode = "Chat";
        /// <summary>
        /// Rows from the leaders response, each a comma-separated name, raw XP and flag code.
        /// </summary>
        private string[] leaders;
        private string newsText = "";
        private Game g;
        private LegacyLobbyView legacyLobbyView;
        /// <summary>
        /// Counts updateGUI ticks that passed the login check; the create-room button appears only
        /// after more than three of them.
        /// </summary>
        private int cGUIupdate;
        /// <summary>
        /// Room buttons still under the listing parent that the current refresh has not claimed;
        /// whatever remains is destroyed by cleanRoomBtns.
        /// </summary>
        private List<GameObject> roomBtnsNotAccountedFor;
        private string newRoomName = "";
        private int createRoomSelectedMapIndex = 0;
        private int showTotalRooms = 0;
        private int showTotalPlayers = 0;
        /// <summary>
        /// Stamped with Time.time whenever the CreateRoom tab is opened.
        /// </summary>
        public static float prevCreateRoomTime;

        /// <summary>
        /// These wrappers read and write GameData.s, so the lobby's selection is stored there and
        /// not on this component.
        /// </summary>
        MapInfo chosenMap
        {
            get => GameData.s.choices.chosenMap;
            set { GameData.s.choices.chosenMap = value; }
        }

        bool roomIsHost
        {
            get => GameData.s.choices.isHost;
            set { GameData.s.choices.isHost = value; }
        }

        string chosenRoomName
        {
            get => GameData.s.chosenRoomName;
            set { GameData.s.chosenRoomName = value; }
        }

        int chosenRoomMinLevel
        {
            get => GameData.s.choices.chosenRoomMinLevel;
            set { GameData.s.choices.chosenRoomMinLevel = value; }
        }

        /// <summary>
        /// -1 means the room has no maximum level, as handled by SetRoomMaxLevel and the room
        /// listing.
        /// </summary>
        int chosenRoomMaxLevel
        {
            get => GameData.s.choices.chosenRoomMaxLevel;
            set { GameData.s.choices.chosenRoomMaxLevel = value; }
        }

        public string CurrentTab => menuMode;
        public string[] Leaders => leaders;
        public string NewsText => newsText;
        public bool IsLoadingScene => loadingScene;

        private void Awake()
        {
            // Published before Start so other scripts can reach the menu as soon as it exists.
            s = this;
            g = Game.s;
            menuMode = "Chat";
            Game.s.setCursor(true);
        }

        void Start()
        {
            // Awake still runs in every scene, but the lobby defaults, the GUI tick and the
            // download wiring below apply only when the active scene is "Lobby".
            if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "Lobby")
                return;

            Game.isSinglePlayer = false;
            Game.netOff = false;
            roomIsHost = false;
            // Random.Range with int bounds excludes the upper bound, so the number is 1000 to
            // 9998.
            chosenRoomName = "Room " + UnityEngine.Random.Range(1000, 9999).ToString();
            chosenRoomMinLevel = 0;
            // Min 0 and max -1 mean no level restriction.
            chosenRoomMaxLevel = -1;

            legacyLobbyView = LegacyLobbyView.Current;
            // First call is immediate, then once per second.
            InvokeRepeating("updateGUI", 0f, 1f);
            wireMapDownloadControls();
            MapContentService.DownloadState.Changed += onMapDownloadChanged;
            // Called once by hand so the download panel matches the current state before any
            // Changed event arrives.
            onMapDownloadChanged();
        }

        void OnDestroy()
        {
            // Removes the handler so the service's event stops pointing at this destroyed
            // component.
            MapContentService.DownloadState.Changed -= onMapDownloadChanged;
        }

        /// <summary>
        /// Raises a requested maximum up to the current minimum unless either side is -1
        /// (unbounded), then returns the stored value. Example: min 10, request 5, stores and
        /// returns 10; request -1 stores -1.
        /// </summary>
        public int SetRoomMaxLevel(int maxLevel)
        {
            if(maxLevel != -1 && chosenRoomMinLevel != -1 && maxLevel < chosenRoomMinLevel)
                maxLevel = chosenRoomMinLevel;

            chosenRoomMaxLevel = maxLevel;
            return chosenRoomMaxLevel;
        }

        /// <summary>
        /// Lowers a requested minimum down to the current maximum unless the maximum is -1.
        /// Example: max 20, request 30, stores and returns 20.
        /// </summary>
        public int SetRoomMinLevel(int minLevel)
        {
            if(chosenRoomMaxLevel != -1 && minLevel > chosenRoomMaxLevel)
                minLevel = chosenRoomMaxLevel;

            chosenRoomMinLevel = minLevel;
            return chosenRoomMinLevel;
        }

        private void Update()
        {
            if (g.isInLobby)
            {
                // Shift is tracked only in the lobby because it changes which create button
                // updateRoomListing builds.
                bool currShift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

                // Refreshes the listing only at the moment Shift is pressed or released, not on
                // every held frame, so the create button label switches immediately instead of
                // waiting for the next one-second tick.
                if (!holdingShiftDown & currShift)
                {
                    holdingShiftDown = true;
                    updateRoomListing();
                } else if(!currShift && holdingShiftDown) {
                    holdingShiftDown = false;
                    updateRoomListing();
                }
            }
        }

        public void updateGUI()
        {
            // The tick counter does not advance in single player or before login, so the create
            // button delay starts counting only after login.
            if (Game.isSinglePlayer || !phpLogin.logged)
                return;

            cGUIupdate++;

            if (!legacyLobbyView)
                return;

            if (g.isInLobby)
                legacyLobbyView.bBack.gameObject.SetActive(NetworkSession.IsConnected);

            // The room listing panel is shared by the Lobby and Find tabs; each other tab panel is
            // shown only for its own tab and hidden otherwise. The activeInHierarchy checks avoid
            // calling SetActive when nothing would change.
            if (g.isInLobby && (menuMode == "Lobby" || menuMode == "Find"))
            {
                if (!legacyLobbyView.panel_RoomListing.activeInHierarchy)
                    legacyLobbyView.panel_RoomListing.SetActive(true);

                updateRoomListing();
            }
            else if (legacyLobbyView.panel_RoomListing.activeInHierarchy)
                legacyLobbyView.panel_RoomListing.SetActive(false);

            if (g.isInLobby && (menuMode == "Leaders"))
            {
                if (!legacyLobbyView.panel_leaders.activeInHierarchy)
                    legacyLobbyView.panel_leaders.SetActive(true);
            }
            else if (legacyLobbyView.panel_leaders.activeInHierarchy)
                legacyLobbyView.panel_leaders.SetActive(false);

            if (g.isInLobby && (menuMode == "News"))
            {
                if (!legacyLobbyView.panel_news.activeInHierarchy)
                    legacyLobbyView.panel_news.SetActive(true);
            }
            else if (legacyLobbyView.panel_news.activeInHierarchy)
                legacyLobbyView.panel_news.SetActive(false);

            if (g.isInLobby)
            {
            legacyLobbyView.playersRoomsTxt.text = "";
            }
        }

        /// <summary>
        /// Rebuilds the leader rows from scratch on each call: old children are destroyed first,
        /// and an empty or null list leaves the panel empty.
        /// </summary>
        void updateLeadersPanel()
        {
            if (!legacyLobbyView)
                return;

            legacyLobbyView.leaderBtnsParentTF.DestroyChildren();
            if (leaders == null || leaders.Length == 0)
                return;

            int i = 0;
            foreach (string item in leaders)
            {
                // i is both the row counter and the displayed rank; the break happens when i
                // reaches 200, so at most 199 rows are considered.
                if (++i > 199) 
                    break;

                // Rows with fewer than three comma-separated fields are skipped but still use up a
                // rank number, because i was already incremented.
                if (item.Split(","[0]).Length > 2)
                {
                    string leaderFlag = item.Split(","[0])[2];
                    string leaderName = item.Split(","[0])[0];

                    // When no sprite is found, the prefab's own flag image is left as it is.
                    Sprite leaderFlagSprite = GameData.s.GetFlagSprite(leaderFlag);

                    GameObject newLeader = Instantiate(legacyLobbyView.leaderBtnPrefab);
                    
                    if (leaderFlagSprite != null)
                        newLeader.transform.Find("Image_Flag").GetComponent<Image>().sprite = leaderFlagSprite;

                    
                        newLeader.transform.Find("Text_Rank").GetComponent<Text>().text = "" + i;
                    newLeader.transform.Find("Text_Name").GetComponent<Text>().text = leaderName;

                    // Shown XP is the raw value scaled by Game.xpCoef and floored. Example: with a
                    // coefficient of 1.5 and a raw 1001, it shows 1,501. The level below is
                    // calculated from the unscaled raw value.
                    int leaderXP = Mathf.FloorToInt( Game.xpCoef * int.Parse(item.Split(","[0])[1]) );
                    newLeader.transform.Find("Text_XP").GetComponent<Text>().text = "" + leaderXP.Commas();

                    newLeader.transform.Find("Text_Level").GetComponent<Text>().text = "" + Game.calcLevel(int.Parse(item.Split(","[0])[1]));

                    // worldPositionStays false keeps the prefab's local layout under the parent.
                    newLeader.transform.SetParent(legacyLobbyView.leaderBtnsParentTF, false);


                }
            }
        }

        public int CreateRoomSelectedMapIndex => createRoomSelectedMapIndex;
        public string CreateRoomName => newRoomName;
        public int CreateRoomMinLevel => chosenRoomMinLevel;
        public int CreateRoomMaxLevel => chosenRoomMaxLevel;

        /// <summary>
        /// Clamps the index to the available maps. Example: with 3 maps, 7 becomes 2 and -1 becomes
        /// 0. With no maps, the index is 0.
        /// </summary>
        public void SetCreateRoomMap(int mapIndex)
        {
            MapInfo[] maps = GameData.s.settings.maps;
            if (maps == null || maps.Length == 0)
            {
                createRoomSelectedMapIndex = 0;
                return;
            }

            createRoomSelectedMapIndex = Mathf.Clamp(mapIndex, 0, maps.Length - 1);
        }

        public void SetCreateRoomName(string roomName)
        {
            // Null becomes empty, which createRoomInternal treats as "generate a random name".
            newRoomName = roomName ?? "";
        }

        /// <summary>
        /// One entry per listed player in Find mode. It carries enough of the room to draw the row
        /// and to join later.
        /// </summary>
        struct RoomBtnData
        {
            public Zalritor.Net.RoomInfo roomInfo;
            public string name;
            public string map;
            public int roomMinLevel;
            public int roomMaxLevel;
            public string levelReqStr;
            public string playerNickname;

            public RoomBtnData(Zalritor.Net.RoomInfo roomInfo, string name, string map, int roomMinLevel, int roomMaxLevel, string levelReqStr, string playerNickname)
            {
                this.roomInfo = roomInfo;
                this.name = name;
                this.map = map;
                this.roomMinLevel = roomMinLevel;
                this.levelReqStr = levelReqStr;
                this.roomMaxLevel = roomMaxLevel;
                this.playerNickname = playerNickname;
            }
        }

        /// <summary>
        /// Rebuilds the room listing on each call. It first takes all existing buttons, then every
        /// GetRoomBtn call reuses a button with the same label or makes a new one and claims it,
        /// and cleanRoomBtns finally destroys the unclaimed ones. This snapshot must come before
        /// any GetRoomBtn call, and the cleanup must come last.
        /// </summary>
        void updateRoomListing()
        {
            if (!legacyLobbyView)
                return;

            int totalRooms = NetworkSession.GetRoomList().Length;
            int totalRoomsShown = 0;
            int totalClients = 0;
            showTotalPlayers = 0;
            roomBtnsNotAccountedFor = legacyLobbyView.roomBtnsParentTF.gameObject.GetAllChildren();

            Zalritor.Net.RoomInfo[] roomList = NetworkSession.GetRoomList();
            // RoomCompare orders rooms from most players to fewest, so buttons and duplicate-label
            // numbering follow that order.
            Array.Sort(roomList, new RoomCompare());
            // sort all rooms by most players in room
            List<RoomBtnData> allRoomBtnList = new List<RoomBtnData>();

            // First pass counts how many rooms share each displayId; rooms with no readable
            // displayId are not counted.
            Dictionary<int, int> displayIdCounts = new Dictionary<int, int>();
            foreach (Zalritor.Net.RoomInfo roomInfo in roomList)
            {
                int? displayId = RoomIdGenerator.CoerceDisplayId(roomInfo.CustomProperties["displayId"]);
                if (!displayId.HasValue) continue;
                int prev; displayIdCounts.TryGetValue(displayId.Value, out prev);
                displayIdCounts[displayId.Value] = prev + 1;
            }

            // Second pass numbers rooms with a shared displayId in sorted order. Example: two
            // rooms with id 42 become "42 (1)" and "42 (2)", while a single room with 43 stays
            // "43". Rooms without an id are labelled by their Name.
            var displayIdIndex = new Dictionary<int, int>();
            foreach (Zalritor.Net.RoomInfo roomInfo in roomList)
            {
                // The player total includes rooms that the filters below hide.
                showTotalPlayers += roomInfo.PlayerCount;
                string roomName = roomInfo.Name;
                int? displayId = RoomIdGenerator.CoerceDisplayId(roomInfo.CustomProperties["displayId"]);
                string displayLabel = displayId.HasValue ? displayId.Value.ToString() : roomName;
                if (displayId.HasValue && displayIdCounts[displayId.Value] > 1)
                {
                    int seen; displayIdIndex.TryGetValue(displayId.Value, out seen);
                    ++seen;
                    displayIdIndex[displayId.Value] = seen;
                    displayLabel = displayLabel + " (" + seen + ")";
                }
                // Rooms whose countdown is below 11 are left out; the value is stored as a double
                // and truncated. Example: 10.5 becomes 10 and is hidden; 11.0 is listed.
                if (roomInfo.CustomProperties["countdownToRace"] == null || (int)(double)roomInfo.CustomProperties["countdownToRace"] >= 11)
                {
                    string roomMapName = (string)roomInfo.CustomProperties["levelName"];
                    if (GameData.s.hasMap(roomMapName))
                    {
                        int roomMapVers = 0;
                        if (roomInfo.CustomProperties["netVersion"] != null)
                            roomMapVers = (int)roomInfo.CustomProperties["netVersion"];

                        // A room counts as second-level when its minLevel is above 0; this chooses
                        // which local net version to compare.
                        bool is2ndlvl;
                        if (roomInfo.CustomProperties["minLevel"] != null)
                            is2ndlvl = (int)roomInfo.CustomProperties["minLevel"] > 0;
                        else
                            is2ndlvl = false;

                        int mapVers = GameData.s.getMapInfo(roomMapName).GetNetVersion(is2ndlvl);

                        // Listed only when the room's netVersion equals the local map's version,
                        // its map content is listable, and its game state is not notInGame. A room
                        // without netVersion is compared as version 0.
                        if((roomMapVers == mapVers) && SceneRouter.IsRoomContentListable(roomInfo.CustomProperties["mapContentId"], roomMapName) && ((GameState)roomInfo.CustomProperties["curGameState"] != GameState.notInGame))
                        {
                            int thisRoomMinLevel = 0;
                            if(roomInfo.CustomProperties["minLevel"] != null)
                                thisRoomMinLevel = (int)roomInfo.CustomProperties["minLevel"];

                            // Builds the level tag. Example: min 5, max 20 gives "Min:5 Max:20";
                            // min 0, max -1 gives "".
                            string levelReqStr = (thisRoomMinLevel == 0) ? "" : string.Format("Min:{0} ", thisRoomMinLevel);
                            int thisRoomMaxLevel = -1;
                            if (roomInfo.CustomProperties["maxLevel"] != null)
                                thisRoomMaxLevel = (int)roomInfo.CustomProperties["maxLevel"];

                            levelReqStr += (thisRoomMaxLevel == -1) ? "" : string.Format("Max:{0}", thisRoomMaxLevel);

                            totalRoomsShown++;
                            totalClients++;

                            // Find mode adds one entry per non-empty nickname and stops once
                            // PlayerCount entries exist; these are drawn after the loop, sorted by
                            // level. Other modes draw one button per room right away.
                            if (menuMode == "Find")
                            {
                                string nicknamesStr = roomInfo.CustomProperties["roomNicknames"] as string;
                                if (nicknamesStr != null)
                                {
                                    string[] nicknames = nicknamesStr.Split(",".ToCharArray());
                                    int displayIndex = 0;
                                    int thisRoomPlayerCount = roomInfo.PlayerCount;
                                    if (thisRoomPlayerCount > 0)
                                    {
                                        foreach (string nickname in nicknames)
                                        {
                                            if (nickname != "")
                                            {
                                                if (displayIndex >= thisRoomPlayerCount)
                                                {
                                                    break;
                                                }
                                                allRoomBtnList.Add(new RoomBtnData(roomInfo, displayLabel, roomMapName, thisRoomMinLevel, thisRoomMaxLevel, levelReqStr, nickname));
                                                displayIndex++;
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                Button btn = GetRoomBtn(displayLabel, roomMapName, levelReqStr).GetComponent<Button>();
                                // Reused buttons keep their old listeners, so they are cleared
                                // before a new join handler may be added.
                                btn.onClick.RemoveAllListeners();

                                Text charCountTxt = btn.transform.Find("Text_Players").GetComponent<Text>();
                                // A level too low for the room wins over full or open, and the
                                // button stays disabled.
                                if (phpLogin.curLevel < thisRoomMinLevel)
                                {
                                    charCountTxt.text = "[LOCKED]";
                                    btn.interactable = false;
                                }
                                else if (roomInfo.PlayerCount >= (roomInfo.MaxPlayers - 2))
                                {
                                    charCountTxt.text = "[FULL]";
                                    btn.interactable = false;
                                }
                                else
                                {
                                    charCountTxt.text = roomInfo.PlayerCount + " / " + (roomInfo.MaxPlayers - 2);
                                    btn.interactable = true;
                                    // roomName and the level values are locals declared inside the
                                    // loop, so each lambda captures its own room.
                                    btn.onClick.AddListener(() => joinRoom(roomName, roomMapName, thisRoomMinLevel, thisRoomMaxLevel));
                                }
                            }
                        }
                    }
                }
            }

            showTotalRooms = totalRoomsShown;

            // The create button is built at the end of the Lobby list each refresh. In the editor,
            // holding Shift makes it a private-room button, and this also sets
            // GameData.s.choices.chosePrivateRoom for the next create.
            if (menuMode == "Lobby" && cGUIupdate > 3)
            {
                GameObject newGamebtn;
                if(UnityEngine.Application.isEditor && holdingShiftDown)
                {
                    GameData.s.choices.chosePrivateRoom = true;
                    newGamebtn = GetRoomBtn("[ CREATE PRIVATE ]");
                }
                else
                {
                    GameData.s.choices.chosePrivateRoom = false;
                    newGamebtn = GetRoomBtn("[ CREATE NEW ]");
                }
                // The button is reused with the same label, so it is moved last again so it stays
                // below the room entries.
                newGamebtn.transform.SetAsLastSibling();
                newGamebtn.transform.Find("Text_Players").GetComponent<Text>().text = "";
                newGamebtn.GetComponent<Button>().onClick.RemoveAllListeners();
                newGamebtn.GetComponent<Button>().onClick.AddListener(() => setTab("CreateRoom"));
                    
            }

            // Find-mode entries are sorted by the level in each nickname, highest first, and drawn
            // one button per player. GetRoomBtn matches on both label and nickname here, so two
            // players in the same room get separate buttons.
            if (menuMode == "Find" && allRoomBtnList.Count > 0)
            {
                RoomBtnData[] allRoomBtnsArray = allRoomBtnList.ToArray();
                Array.Sort(allRoomBtnsArray, new RoomBtnCompare());
                foreach (RoomBtnData roomBtnData in allRoomBtnsArray)
                {
                    string levelReqStr = roomBtnData.levelReqStr == "-1" ? "" : roomBtnData.levelReqStr;
                    Button btn = GetRoomBtn(roomBtnData.name, roomBtnData.map, levelReqStr, roomBtnData.playerNickname).GetComponent<Button>();
                    btn.onClick.RemoveAllListeners();

                    Text charCountTxt = btn.transform.Find("Text_Players").GetComponent<Text>();
                    Text roomTypeTxt = btn.transform.Find("Text_Mode").GetComponent<Text>();
                    if (phpLogin.curLevel < roomBtnData.roomMinLevel)
                    {
                        charCountTxt.text = "[LOCKED]";
                        btn.interactable = false;
                    }
                    else
                    {
                        // In this view, full is reached at MaxPlayers - 1, and "[FULL]" goes in
                        // the mode text instead of the player text.
                        if (roomBtnData.roomInfo.PlayerCount >= (roomBtnData.roomInfo.MaxPlayers - 1))
                        {
                            roomTypeTxt.text = "[FULL]";
                            btn.interactable = false;
                        }
                        else
                        {
                            btn.interactable = true;
                            btn.onClick.AddListener(() => joinRoom(roomBtnData.roomInfo.Name, roomBtnData.map, roomBtnData.roomMinLevel, roomBtnData.roomMaxLevel));
                        }
                    }

                }
            }

            cleanRoomBtns();
        }

        /// <summary>
        /// Destroys every button that no GetRoomBtn call claimed during the current refresh.
        /// </summary>
        void cleanRoomBtns()
        {
            foreach (GameObject item in roomBtnsNotAccountedFor)
            {
                Destroy(item);
            }
        }

        /// <summary>
        /// Removes the button from the pending-destroy list, so cleanRoomBtns keeps it.
        /// </summary>
        GameObject accountRoomBtn(GameObject roomBtnObj)
        {
            if (roomBtnsNotAccountedFor.Contains(roomBtnObj))
                roomBtnsNotAccountedFor.Remove(roomBtnObj);

            return roomBtnObj;
        }

        /// <summary>
        /// Finds a child button whose room text equals roomName; when playerName is given, its
        /// player text must also match. Otherwise it creates a new button from the prefab. Either
        /// way the result is claimed so the sweep keeps it. A reused button keeps its existing map
        /// and mode text.
        /// </summary>
        GameObject GetRoomBtn(string roomName, string mapName = "", string levelReqStr = "", string playerName = "")
        {
            // look for a gameobject in the parentTF that has the same roomName
            // if no go exists create the go
            foreach (Transform roomBtn in legacyLobbyView.roomBtnsParentTF)
            {
                string checkName = roomBtn.Find("Text_Room").GetComponent<Text>().text;
                if (checkName == roomName)
                {
                    if(playerName.Length == 0)
                        return accountRoomBtn(roomBtn.gameObject);

                    if(roomBtn.Find("Text_Players").GetComponent<Text>().text == playerName)
                        return accountRoomBtn(roomBtn.gameObject);
                }
            }

            GameObject go = Instantiate(legacyLobbyView.roomBtnPrefab);
            go.transform.Find("Text_Room").GetComponent<Text>().text = roomName;
            // The player text is set only for nickname rows; room rows get their player count
            // written afterwards by the caller.
            if(playerName.Length > 0)
                go.transform.Find("Text_Players").GetComponent<Text>().text = playerName;

            go.transform.Find("Text_Map").GetComponent<Text>().text = mapName;
            go.transform.Find("Text_Mode").GetComponent<Text>().text = levelReqStr;

            go.transform.SetParent(legacyLobbyView.roomBtnsParentTF, false);

            if (go.gameObject.GetComponent<PointerEventsController>() == null)
                go.gameObject.AddComponent<PointerEventsController>();
            return accountRoomBtn(go);
        }

        /// <summary>
        /// Records the new tab, hides the listing and create panels, then opens what the tab needs.
        /// It ends with updateGUI so panels change now instead of on the next one-second tick.
        /// </summary>
        public void setTab(string newTab)
        {
            menuMode = newTab;
            if (!legacyLobbyView)
            {
                legacyLobbyView = LegacyLobbyView.Current;
            }
            if (legacyLobbyView)
            {
                legacyLobbyView.panel_RoomListing.SetActive(false);
                legacyLobbyView.panel_createRoom.SetActive(false);
            }
            switch (newTab)
            {
                case "CreateRoom":
                    MainMenu.prevCreateRoomTime = Time.time;
                    // With exactly one map, the create panel is skipped and a room is created on
                    // map 0 straight away.
                    if(GameData.s.settings.maps.Length == 1)
                        createRoom(0);
                    else if (legacyLobbyView)
                        legacyLobbyView.panel_createRoom.SetActive(true);
                    break;
                case "Lobby":
                    if (legacyLobbyView)
                    {
                        legacyLobbyView.panel_RoomListing.SetActive(true);
                        // Clears all room buttons so the next refresh rebuilds the list for the
                        // new mode rather than reusing rows built for the other one.
                        legacyLobbyView.roomBtnsParentTF.DestroyChildren();
                            
                    }
                    break;

                case "Find":
                    if (legacyLobbyView)
                        legacyLobbyView.roomBtnsParentTF.DestroyChildren();
                    break;

                case "Leaders":
                    StartCoroutine(ShowLeaders());
                    break;
                case "News":
                    StartCoroutine(ShowNews());
                    break;
            }

            if (legacyLobbyView)
                legacyLobbyView.updateUI();

            updateGUI();
        }

        /// <summary>
        /// Picks the first listed room that has a free seat and a non-zero countdown, chooses its
        /// map and name, and joins it as a guest. If no room qualifies, it only sets the host flag.
        /// </summary>
        void getRaceRoom()
        {
            Zalritor.Net.RoomInfo raceRoom = null;
            if (NetworkSession.GetRoomList().Length == 0)
            {
                print("..no races available..");
                roomIsHost = true;
                return;
            }

                foreach (Zalritor.Net.RoomInfo roomInfo in NetworkSession.GetRoomList())
            {
                // The countdown is unboxed as a double.
                if (roomInfo.PlayerCount < roomInfo.MaxPlayers && (double)roomInfo.CustomProperties["countdownToRace"] != 0)
                {
                    raceRoom = roomInfo;
                    chooseMap(roomInfo.CustomProperties["levelName"] as string);
                    break;
                }
            }
            if (raceRoom == null)
            {
                roomIsHost = true;
                return;
            }
            roomIsHost = false;
            chosenRoomName = raceRoom.Name;
        }

        void chooseMap(string mapName)
        {
            print("chooseMap: " + mapName);
            chosenMap = GameData.s.getMapInfo(mapName);
        }

        /// <summary>
        /// Does nothing when phpLogin.s.alreadyLoggedIn() returns true. Otherwise it records the
        /// room as a guest with its level limits and chooses the map. The Garage loads first when
        /// the settings have one; otherwise the map loads directly.
        /// </summary>
        void joinRoom(string roomName, string mapName, int roomMinLevel, int roomMaxLevel)
        {
            if (phpLogin.s.alreadyLoggedIn())
                return;

            roomIsHost = false;
            chosenRoomName = roomName;
            chosenRoomMinLevel = roomMinLevel;
            chosenRoomMaxLevel = roomMaxLevel;

            chooseMap(mapName);

            phpLogin.updateXPstats();

            if (GameData.s.settings.hasGarage)
                loadScene("Garage");
            else
                loadChosenMap();
        }

        public void JoinRoomByName(string roomName, string mapName, int roomMinLevel, int roomMaxLevel)
        {
            joinRoom(roomName, mapName, roomMinLevel, roomMaxLevel);
        }

        public void createRoom(int mapIndex)
        {
            createRoomInternal(mapIndex, skipGarage: false);
        }

        /// <summary>
        /// Like <see cref="createRoom"/>, but always ends in <see cref="loadChosenMap"/>, never the garage.
        /// </summary>
        public void createRoomSkipGarage(int mapIndex)
        {
            createRoomInternal(mapIndex, skipGarage: true);
        }

        /// <summary>
        /// Returns early on the same alreadyLoggedIn check as joinRoom. Otherwise it hides the
        /// create panel, chooses the map at mapIndex, sets the room name, and makes this client the
        /// host before loading the Garage or the map.
        /// </summary>
        void createRoomInternal(int mapIndex, bool skipGarage)
        {
            if (phpLogin.s.alreadyLoggedIn())
                return;

            if (!legacyLobbyView)
            {
                legacyLobbyView = LegacyLobbyView.Current;
            }

            if (legacyLobbyView && legacyLobbyView.panel_createRoom)
                legacyLobbyView.panel_createRoom.SetActive(false);

            string selectedMapName = GameData.s.settings.maps[mapIndex].name;
            chooseMap(selectedMapName);

            // The generated name is written back into newRoomName, so later creates reuse it
            // unless SetCreateRoomName changes it.
            if (newRoomName.Length == 0)
                newRoomName = "Room " + UnityEngine.Random.Range(1000, 9999).ToString();

            chosenRoomName = newRoomName;

            roomIsHost = true;

            if (!skipGarage && GameData.s.settings.hasGarage)
                loadScene("Garage");
            else
                loadChosenMap();
        }

        /// <summary>
        /// Without a chosen map, the first map in the settings is used.
        /// </summary>
        public void loadChosenMap()
        {
            if (!chosenMap)
                chooseMap(GameData.s.settings.maps[0].name);

            Game.s.setCursor(true);
            loadScene(chosenMap.name);
        }

        public void loadScene(string sceneName)
        {
            enterScene(sceneName, isRetry: false);
        }

        /// <summary>
        /// <paramref name="sceneName"/> is the client nav name (Lobby / Garage / a map).
        /// </summary>
        private void enterScene(string sceneName, bool isRetry)
        {
            // Blocks a second entry while one is running, which stops double clicks from starting
            // two coroutines.
            if (loadingScene) return;
            Game.s.setCursor(true);
            loadingScene = true;
            // Remembered so RetryMapDownload can resume this same entry.
            pendingEntryScene = sceneName;
            // A new entry clears any earlier download state. A retry keeps it, so the retry still
            // has the failed download to work from.
            if (!isRetry) MapContentService.DownloadState.Dismiss();
            Zalritor.UI.WebGLOverlayVisibility.Apply(sceneName);
            if (!legacyLobbyView)
            {
                legacyLobbyView = LegacyLobbyView.Current;
            }
            if (legacyLobbyView)
            {
                if (legacyLobbyView.panel_RoomListing)
                    legacyLobbyView.panel_RoomListing.SetActive(false);
                if (legacyLobbyView.loadingObj)
                    legacyLobbyView.loadingObj.SetActive(true);
            }
            StartCoroutine(startLoadScene(sceneName));
        }

        /// <summary>
        /// Downloads the map content first when MapEntryGate asks for it, then routes into the
        /// scene. A failure at either step unblocks the lobby.
        /// </summary>
        IEnumerator startLoadScene(string sceneName)
        {
            // One frame after the loading overlay is engaged, so the press is visible before
            // the (potentially long) download begins.
            yield return null;

            // With no chosen map, the delivery passed is BuiltIn.
            string prefetchMap = MapEntryGate.PrefetchTarget(sceneName, chosenMap ? chosenMap.name : null, chosenMap ? chosenMap.EffectiveDelivery : MapDelivery.BuiltIn);
            if (prefetchMap != null)
            {
                MapContentOperation prefetch = SceneRouter.Ensure(chosenMap);
                yield return prefetch;
                if (!prefetch.Succeeded)
                {
                    Debug.LogWarning("[MainMenu] Could not download '" + prefetchMap + "': " + prefetch.Status + " " + prefetch.Error);
                    unblockLobbyAfterFailedEntry();
                    yield break;
                }
            }

            MapContentOperation route = SceneRouter.Enter(sceneName);
            yield return route;
            if (!route.Succeeded)
            {
                Debug.LogWarning("[MainMenu] Could not enter '" + sceneName + "': " + route.Status + " " + route.Error);
                unblockLobbyAfterFailedEntry();
            }
        }

        /// <summary>
        /// Undoes the loading state from enterScene: clears the flag, completes the cover overlay,
        /// applies overlay visibility for the scene that is still active, and brings back the room
        /// list in place of the loading object.
        /// </summary>
        private void unblockLobbyAfterFailedEntry()
        {
            loadingScene = false;
            Zalritor.UI.SceneCoverOverlay.Complete();
            Zalritor.UI.WebGLOverlayVisibility.Apply(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            if (legacyLobbyView)
            {
                if (legacyLobbyView.loadingObj)
                    legacyLobbyView.loadingObj.SetActive(false);
                if (legacyLobbyView.panel_RoomListing)
                    legacyLobbyView.panel_RoomListing.SetActive(true);
            }
        }

        /// <summary>Retries the interrupted entry.</summary>
        public bool RetryMapDownload()
        {
            // Returns false when an entry is already running or the download state says retry is
            // not possible. Otherwise it returns true once either the full scene entry or a
            // download-only retry has started.
            if (loadingScene || !MapContentService.DownloadState.CanRetry) return false;
            if (MapEntryGate.PlanRetry(pendingEntryScene) == MapRetryPlan.ResumeEntry)
            {
                enterScene(pendingEntryScene, isRetry: true);
                return true;
            }
            StartCoroutine(retryDownloadOnly());
            return true;
        }

        private string pendingEntryScene;

        private IEnumerator retryDownloadOnly()
        {
            // A null operation skips the wait; the cover overlay is completed either way.
            MapContentOperation op = MapContentService.RetryDownload();
            if (op != null) yield return op;
            Zalritor.UI.SceneCoverOverlay.Complete();
        }

        /// <summary>
        /// Forgets the pending scene, so a later retry has no entry to resume, and returns the
        /// result of Dismiss.
        /// </summary>
        public bool CancelMapDownload()
        {
            pendingEntryScene = null;
            return MapContentService.DownloadState.Dismiss();
        }

        /// <summary>
        /// Called once from Start; the lambdas drop the bool results.
        /// </summary>
        private void wireMapDownloadControls()
        {
            if (!legacyLobbyView) return;
            if (legacyLobbyView.bMapDownloadRetry)
                legacyLobbyView.bMapDownloadRetry.onClick.AddListener(() => RetryMapDownload());
            if (legacyLobbyView.bMapDownloadCancel)
                legacyLobbyView.bMapDownloadCancel.onClick.AddListener(() => CancelMapDownload());
        }

        /// <summary>
        /// Handler for DownloadState.Changed; it looks up the view again if it is missing, then
        /// shows the current state.
        /// </summary>
        private void onMapDownloadChanged()
        {
            if (!legacyLobbyView) legacyLobbyView = LegacyLobbyView.Current;
            if (legacyLobbyView) legacyLobbyView.ShowMapDownload(MapContentService.DownloadState);
        }

        private IEnumerator ShowLeaders()
        {
            // The busy flag drops overlapping requests until the current one finishes.
            if (wwwBusy_ShowLeaders)
                yield break;
            wwwBusy_ShowLeaders = true;
            WWWForm form = new WWWForm();

            // When the form login is empty, a non-empty IP login name is sent instead.
            string loginName = phpLogin.formLogin.Length == 0 && phpLogin.loggedWithIP.Length > 0 ? phpLogin.loggedWithIP : phpLogin.formLogin;
            form.AddField("loginName", loginName);

            UnityWebRequest www = UnityWebRequest.Post(phpLogin.URL_getLeaders, form);
            yield return www.SendWebRequest();

            if (www.hasError())
            {
                print("hasError: " + phpLogin.URL_getLeaders);
                print("www error: " + www.error + ":" + www.text());
            }
            else
            {
                string data = www.text();
                // Rows are separated by '~'; on a request error the previous leader list is left
                // unchanged.
                leaders = data.Split("~"[0]);
                updateLeadersPanel();
            }
            www.Dispose();

            wwwBusy_ShowLeaders = false;
        }

        private bool wwwBusy_ShowLeaders;

        /// <summary>
        /// Shows a connecting message, then replaces it with the response text or an error message.
        /// This coroutine has no busy flag, so repeated News clicks each send a request.
        /// </summary>
        private IEnumerator ShowNews()
        {
            SetNewsText("\n...Connecting...");
            WWWForm form = new WWWForm();
            form.AddField("callback", "getNews");
            UnityWebRequest www = UnityWebRequest.Post(phpLogin.phpPath + "callback.php", form);
            yield return www.SendWebRequest();

            if (www.hasError())
            {
                SetNewsText(www.error + "\n(Sorry)\n Cannot connect at this time.\nPlease try again later.");
            }
            else
            {
                SetNewsText(www.text());
            }
            www.Dispose();
        }

        private void SetNewsText(string value)
        {
            // Stored even when no view exists, so NewsText still returns the latest value.
            newsText = value ?? "";
            if (!legacyLobbyView)
                legacyLobbyView = LegacyLobbyView.Current;

            if (legacyLobbyView && legacyLobbyView.newsText)
                legacyLobbyView.newsText.text = newsText;
        }

        class RoomCompare : Comparer<Zalritor.Net.RoomInfo>
        {
            public override int Compare(Zalritor.Net.RoomInfo roomX, Zalritor.Net.RoomInfo roomY)
            {
                // Gives a positive result when roomY has more players, so rooms sort from most to
                // fewest. Example: X with 3, Y with 5 returns 2, placing X after Y.
                return roomY.PlayerCount - roomX.PlayerCount;
            }
        }

        class RoomBtnCompare : Comparer<RoomBtnData>
        {
            public override int Compare(RoomBtnData roomA, RoomBtnData roomB)
            {
                int xLvl = parseLevelFromName(roomA.playerNickname);
                int yLvl = parseLevelFromName(roomB.playerNickname);
                // Sorts by descending level. Example: "[7]" before "[3]"; names without a bracket
                // count as 0.
                return yLvl - xLvl;
            }

            /// <summary>
            /// Reads the number between the last '[' and the last ']'. Example: "Ana [12]" gives
            /// 12.
            /// </summary>
            int parseLevelFromName(string name)
            {
                if (!name.Contains("["))
                    return 0;

                int openSquareBraceIndex = name.LastIndexOf("[") + 1;
                int closeSquareBraceIndex = name.LastIndexOf("]");
                int lvlLen = closeSquareBraceIndex - openSquareBraceIndex;
                return int.Parse(name.Substring(openSquareBraceIndex, lvlLen));
            }
        }
    }
}
