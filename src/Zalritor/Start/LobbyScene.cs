using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.StandIn;
using UnityEngine.UI;
using UnityEngine.Video;
using Zalritor.UI;

namespace Zalritor.Start
{
    /// <summary>
    /// "Lobby", the first scene: login and account (phpLogin, LoginPanel), the lobby menu and its
    /// legacy canvas (MainMenu, LegacyLobbyView), lobby chat (SuperChat), the version gate panel,
    /// the reward-ad offer, buy-maps, the web UI bridge and the lobby's small components.
    /// </summary>
    public static class LobbyScene
    {
        /// <summary>
        /// Filled by Prepare. Build copies these into the lobby view, so Prepare must run first or
        /// the view gets null prefabs.
        /// </summary>
        static GameObject roomBtnPrefab, leaderBtnPrefab;

        /// <summary>A lobby chat line: MsgBtn with its "Msg" text.</summary>
        public static GameObject MsgBtnPrefab { get; private set; }

        /// <summary>The row prefabs the lobby instantiates (rooms, leaders, chat lines).</summary>
        public static void Prepare()
        {
            roomBtnPrefab = Engine.BuildPrefab(() =>
            {
                var row = Kit.Button("RoomBtn", null).gameObject;
                foreach (var name in new[] { "Text_Room", "Text_Players", "Text_Map", "Text_Mode" }) Kit.Text(name, row.transform);
                return row;
            });
            leaderBtnPrefab = Engine.BuildPrefab(() =>
            {
                var row = Kit.Go("LeaderBtn");
                Kit.Image("Image_Flag", row.transform);
                foreach (var name in new[] { "Text_Rank", "Text_Name", "Text_XP", "Text_Level" }) Kit.Text(name, row.transform);
                return row;
            });
            MsgBtnPrefab = Engine.BuildPrefab(() =>
            {
                var row = Kit.Button("MsgBtn", null).gameObject;
                // SuperChat looks up MsgBtn on every row it instantiates. A row without it would
                // fail there.
                row.AddComponent<MsgBtn>();
                // The child must be named "Msg": SuperChat.getLobbyChat finds it by that name to
                // write the message text.
                Kit.Text("Msg", row.transform);
                return row;
            });
        }

        public static void Build()
        {
            var cam = GameScenes.Core();
            cam.transform.position = new Vector3(0, 2, -60);
            var orbit = Kit.Script(cam.gameObject, "mgMarsCamOrbit");
            Kit.Set(orbit, "mars", Kit.Go("Mars", new Vector3(0, 0, 40)));
            Kit.Set(orbit, "flare", Kit.Go("Flare", new Vector3(-30, 10, 80)));
            var video = Kit.Add<WebVideo>("LobbyVideo");
            video.GetComponent<VideoPlayer>().targetCamera = cam;
            video.poster = Kit.Texture("LobbyPoster");

            Kit.Add<phpLogin>("phpLogin");
            Kit.Add<MainMenu>("MainMenu");
            Kit.Add<RewardAd>("RewardAd");
            Kit.Add<Poki>("Poki").disableOnAwake = new GameObject[0];
            var sfx = Kit.Add<UiSfxDirector>("UiSfxDirector");
            sfx.source = sfx.gameObject.AddComponent<AudioSource>();
            sfx.levelUp = Kit.Clip("levelUp");
            sfx.joinRoom = Kit.Clip("joinRoom");
            sfx.createRoom = Kit.Clip("createRoom");
            sfx.quickJoin = Kit.Clip("quickJoin");
            sfx.invite = Kit.Clip("invite");
            sfx.tabChange = Kit.Clip("tabChange");
            sfx.friendOnline = Kit.Clip("friendOnline");
            sfx.login = Kit.Clip("login");
            sfx.chatSend = Kit.Clip("chatSend");
            Kit.Add<LobbyMusicDirector>("LobbyMusic").mixer = new AudioMixer { name = "LobbyMixer" };

            var canvas = Kit.Canvas("Canvas-Lobby");
            var root = canvas.transform;
            // In uGUI, later siblings draw over earlier ones. So the background comes first and
            // the overlay panels last.
            Kit.Image("Panel_BG", root);
            // The view must exist before LoginPanel and LobbyPanel, which fill its fields.
            var view = canvas.gameObject.AddComponent<LegacyLobbyView>();
            LoginPanel(root, view);
            LobbyPanel(root, view);
            Chat(root);
            VersionPanel(root);
            RewardOffer(root);
            BuyMaps(root);
            Options(root);

            var bridge = GameScenes.Bridge<LobbyUIBridge>();
            bridge.legacyCanvas = canvas;
        }

        static void LoginPanel(Transform root, LegacyLobbyView view)
        {
            view.splashPanel = Kit.Go("Panel_Splash", root);
            // The login panel sits under the splash panel, so hiding the splash hides the login
            // forms with it.
            var panel = Kit.Add<LoginPanel>("Panel_Login", view.splashPanel.transform);
            var t = panel.transform;
            panel.txtInfo = Kit.Text("Text_Info", t);
            panel.inputLogin = Kit.Input("Input_Login", t);
            panel.inputPass = Kit.Input("Input_Password", t);
            panel.inputNickname = Kit.Input("Input_Nickname", t);
            // Only the login-mode controls start active. NewAccountOnly and LockForms start
            // hidden.
            panel.lockFormsObj = Kit.Go("LockForms", t, false);
            panel.loginOnlyObj = Kit.Go("LoginOnly", t);
            Kit.Button("Button_Login", panel.loginOnlyObj.transform, "LOGIN", () => phpLogin.s.startLogin());
            Kit.Button("Button_Guest", panel.loginOnlyObj.transform, "PLAY AS GUEST", () => phpLogin.s.playAsGuest());
            Kit.Button("Button_NewAccount", panel.loginOnlyObj.transform, "NEW ACCOUNT", () =>
            {
                // guiMode and the panel mode are set together so they stay in step. CANCEL
                // reverses both.
                phpLogin.s.guiMode = "newAccount";
                // This name is fully qualified because inside this class LoginPanel means the
                // method of that name.
                Zalritor.LoginPanel.s.SetMode(Zalritor.LoginPanel.LoginPanelMode.NewAccount);
            });
            panel.newAccountOnlyObj = Kit.Go("NewAccountOnly", t, false);
            Kit.Button("Button_Create", panel.newAccountOnlyObj.transform, "CREATE", () => phpLogin.s.startLogin());
            Kit.Button("Button_Cancel", panel.newAccountOnlyObj.transform, "CANCEL", () =>
            {
                phpLogin.s.guiMode = "login";
                Zalritor.LoginPanel.s.SetMode(Zalritor.LoginPanel.LoginPanelMode.Login);
            });
        }

        static void LobbyPanel(Transform root, LegacyLobbyView view)
        {
            view.lobbyPanel = Kit.Go("Panel_Lobby", root, false);
            var t = view.lobbyPanel.transform;
            var tabs = Kit.Go("Tabs", t).transform;
            foreach (var tab in new[] { "Chat", "Lobby", "Find", "Leaders", "News", "CreateRoom" })
                Kit.Button("Tab_" + tab, tabs, tab.ToUpper(), () => MainMenu.s.setTab(tab));
            view.bBack = Kit.Button("Button_Back", t, "BACK", () => MainMenu.s.setTab("Chat"));
            view.tPlayerStats = Kit.Text("Text_PlayerStats", t);
            view.tLobbyNicknames = Kit.Text("Text_LobbyNicknames", t);

            view.panel_RoomListing = Kit.Go("Panel_RoomListing", t, false);
            view.playersRoomsTxt = Kit.Text("Text_PlayersRooms", view.panel_RoomListing.transform);
            Kit.Scroll("Scroll_Rooms", view.panel_RoomListing.transform, out view.roomBtnsParentTF);
            view.panel_leaders = Kit.Go("Panel_Leaders", t, false);
            Kit.Scroll("Scroll_Leaders", view.panel_leaders.transform, out view.leaderBtnsParentTF);
            view.panel_news = Kit.Go("Panel_News", t, false);
            view.newsText = Kit.Text("Text_News", view.panel_news.transform);
            view.panel_createRoom = Kit.Go("Panel_CreateRoom", t, false);
            var create = view.panel_createRoom.transform;
            for (var i = 0; i < GameAssets.Maps.Length; i++)
            {
                // The loop variable is copied because a for variable is shared by all iterations.
                // Without the copy, every button would pass Maps.Length and index past the end.
                var index = i;
                Kit.Button("Button_Map" + (i + 1), create, GameAssets.Maps[i].name, () => MainMenu.s.createRoom(index));
            }
            view.loadingObj = Kit.Go("Loading", t, false);
            Kit.Text("Text_Loading", view.loadingObj.transform, "LOADING...");
            view.roomBtnPrefab = roomBtnPrefab;
            view.leaderBtnPrefab = leaderBtnPrefab;

            view.panel_mapDownload = Kit.Go("Panel_MapDownload", t, false);
            var download = view.panel_mapDownload.transform;
            view.tMapDownload = Kit.Text("Text_MapDownload", download);
            view.bMapDownloadRetry = Kit.Button("Button_Retry", download, "RETRY");
            view.bMapDownloadCancel = Kit.Button("Button_Cancel", download, "CANCEL");
        }

        static void Chat(Transform root)
        {
            var chat = Kit.Add<SuperChat>("SuperChat", root);
            chat.chatPanel = Kit.Go("Panel_Chat", chat.transform, false);
            chat.scrollRect = Kit.Scroll("Scroll_Chat", chat.chatPanel.transform, out var content);
            chat.msgBtnContainer = content.gameObject;
            chat.msgBtnPrefab = MsgBtnPrefab;
            chat.inputField = Kit.Input("Input_Chat", chat.chatPanel.transform);
        }

        static void VersionPanel(Transform root)
        {
            var gate = Kit.Add<WrongVersionPanel>("WrongVersionPanel", root);
            gate.panel = Kit.Go("Panel", gate.transform, false);
            gate.txtInfo = Kit.Text("Text_Info", gate.panel.transform);
            gate.bDownload = Kit.Button("Button_Download", gate.panel.transform, "DOWNLOAD");
            gate.bQuit = Kit.Button("Button_Quit", gate.panel.transform, "QUIT");
        }

        static void RewardOffer(Transform root)
        {
            var offer = Kit.Add<DailyEarnXP>("DailyEarnXP", root);
            offer.openBtn = Kit.Button("Button_EarnXP", offer.transform, "EARN XP");
            offer.openBtn.gameObject.AddComponent<PulseImageColor>();
            offer.offerRewardPanel = Kit.Go("Panel_Offer", offer.transform, false);
            offer.offerDescriptionText = Kit.Text("Text_Offer", offer.offerRewardPanel.transform);
            offer.confirmBtn = Kit.Button("Button_Watch", offer.offerRewardPanel.transform, "WATCH");
            offer.openBtn.onClick.AddListener(() => offer.offerRewardPanel.SetActive(true));
            offer.confirmBtn.onClick.AddListener(() => RewardAd.s.startRewardAd());
        }

        static void BuyMaps(Transform root)
        {
            var loader = Kit.Add<LoadScene>("LoadScene", root);
            loader.loadingObj = Kit.Go("Loading", loader.transform, false);
            var panel = Kit.Add<BuyMapsPanel>("Panel_BuyMaps", root);
            var t = panel.transform;
            // GameAssets.Maps must hold at least one map, or this index throws.
            panel.mapSceneName = GameAssets.Maps[0].name;
            panel.playerBucksTxt = Kit.Text("Text_Bucks", t);
            panel.playerNetWorthTxt = Kit.Text("Text_NetWorth", t);
            panel.purchasedPanel = Kit.Go("Panel_Purchased", t, false);
            Kit.Text("Text_Purchased", panel.purchasedPanel.transform);
            loader.hideObj = panel.gameObject;
            // These two arrays pair up by position and must have the same length: size 5 is free,
            // 10 costs 500 and 20 costs 2000.
            var sizes = new[] { 5, 10, 20 };
            var prices = new[] { 0, 500, 2000 };
            for (var i = 0; i < sizes.Length; i++)
            {
                var btn = Kit.Button("Button_Buy" + sizes[i], t);
                btn.gameObject.AddComponent<ButtonTextPointer>();
                var buy = btn.gameObject.AddComponent<BuyMapBtn>();
                buy.size = sizes[i];
                buy.price = prices[i];
            }
        }

        /// <summary>Music and link buttons of the lobby's corner menu.</summary>
        static void Options(Transform root)
        {
            var music = Kit.Button("Button_Music", root);
            music.gameObject.AddComponent<AudioSource>();
            var toggle = music.gameObject.AddComponent<MusicToggle>();
            toggle.onSprite = Kit.Sprite("music-on");
            toggle.offSprite = Kit.Sprite("music-off");
            var link = Kit.Button("Button_Website", root, "WEBSITE");
            var url = link.gameObject.AddComponent<OpenURL>();
            url.URL = GameAssets.Settings.host;
            link.onClick.AddListener(url.open);
        }
    }
}
