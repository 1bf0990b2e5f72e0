/*
 * Builds the parts every match scene shares and returns the match manager for the caller to
 * finish. Build first creates the core camera (placed up and behind the origin, with SkyMaster),
 * the terrain, StreamBundle and the scene-wide managers. It then creates one object named after T
 * that holds the manager and an Optimizer, with four spawn points under it, and wires in the
 * terrain, player prefab and camera. Last, it builds one game canvas and fills it through the
 * private helpers. RaceScene, for example, calls Build<GameManagerRace> and then sets its
 * race-only fields on the returned manager. Marker is separate and parents a follower to the
 * canvas that Build hands out through hud.
 */
using UnityEngine;
using Zalritor.UI;

namespace Zalritor.Start
{
    /// <summary>
    /// What every map holds besides its own layout: the match manager (GameManager or
    /// GameManagerRace) with its spawn points, terrain and the network player prefab, the match
    /// HUD, results screen, in-game chat, pause menu with the graphics options, the developer
    /// console, the managers (bots, cars, debris, frame rate, input, editor tools, sky), lobby chat
    /// presence and the web UI bridge.
    /// </summary>
    public static class MatchScene
    {
        /// <summary>
        /// The manager's object takes typeof(T).Name, so GameManagerRace sits on an object named
        /// "GameManagerRace". hud returns the game canvas transform, which is the parent Marker
        /// expects.
        /// </summary>
        public static T Build<T>(out Transform hud) where T : GameManager
        {
            var cam = GameScenes.Core();
            cam.transform.position = new Vector3(0, 30, -60);
            cam.gameObject.AddComponent<SkyMaster>();
            var terrain = Kit.Add<Terrain>("Terrain");
            Kit.Go("StreamBundle").AddComponent<StreamBundle>();
            Kit.Add<CarManager>("CarManager");
            Kit.Add<DebriManager>("DebriManager").debriPrefab = GameAssets.Debri;
            Kit.Add<Framerate>("Framerate");
            Kit.Add<InputManager>("InputManager");
            Kit.Add<GameEditor>("GameEditor");

            var manager = Kit.Go(typeof(T).Name);
            var gm = manager.AddComponent<T>();
            manager.AddComponent<Optimizer>();
            gm.spawnsParent = Kit.Go("Spawns", manager.transform).transform;
            // For i = 0..3, x = i*10 - 15 gives -15, -5, 5 and 15 at y 2 and z -40: a row of four
            // points 10 apart, centred on x 0 and parented to spawnsParent.
            for (var i = 0; i < 4; i++) Kit.Go("Spawn" + (i + 1), new Vector3(i * 10 - 15, 2, -40), gm.spawnsParent);
            gm.spawnTerrain = terrain;
            // mapManagers gets an empty array, not null, so the map adds no extra managers.
            gm.mapManagers = new GameObject[0];
            gm.playerPrefab = GameAssets.NetPlayer;
            gm.cam = cam;
            // The field is named here by a string, so the compiler won't catch a rename of
            // sndCountGetReady on the manager.
            Kit.Set(gm, "sndCountGetReady", Kit.Clip("countGetReady"));

            var canvas = Kit.Canvas("Canvas-Game").transform;
            // hud is set before the canvas is filled, so it names the same canvas that every
            // helper below fills.
            hud = canvas;
            Hud(canvas);
            Results(canvas);
            Chat(canvas);
            Pause(canvas);
            var admin = Kit.Add<Admin>("Admin", canvas);
            // The console panel and its text are children of the Admin object, which sits on the
            // game canvas.
            admin.consolePanel = Kit.Go("Panel_Console", admin.transform);
            admin.consoleTxt = Kit.Text("Text_Console", admin.consolePanel.transform);
            LobbyPresence(canvas);
            GameScenes.Bridge<GameUIBridge>();
            return gm;
        }

        static void Hud(Transform canvas)
        {
            var hud = Kit.Add<CanvasGame>("HUD", canvas);
            var t = hud.transform;
            hud.chooseTeamPanel = Kit.Go("Panel_ChooseTeam", t);
            // Each lambda reads CanvasGame.s when the button is clicked, not when it is built, so
            // it calls whichever instance s holds at that moment.
            Kit.Button("Button_Red", hud.chooseTeamPanel.transform, "RED", () => CanvasGame.s.chooseTeam("red"));
            Kit.Button("Button_Blue", hud.chooseTeamPanel.transform, "BLUE", () => CanvasGame.s.chooseTeam("blue"));
            hud.carDash = Kit.Go("CarDash", t);
            hud.tInfoCenter = Kit.Text("Text_InfoCenter", t);
            hud.tInform = Kit.Text("Text_Inform", t);
            hud.tInformBottom = Kit.Text("Text_InformBottom", t);
            hud.txtClock = Kit.Text("Text_Clock", t);
            hud.tXPmsg = Kit.Text("Text_XP", t);
        }

        static void Results(Transform canvas)
        {
            var results = Kit.Add<ResultsScreen>("ResultsScreen", canvas);
            var t = results.transform;
            // From here on, the result texts and the lobby button are parented to panelResults,
            // not to the ResultsScreen object.
            results.panelResults = Kit.Go("Panel_Results", t, false);
            var panel = results.panelResults.transform;
            results.playerResultPrefab = GameAssets.ResultRow;
            results.countdownTxt = Kit.Text("Text_Countdown", panel);
            results.resultsMsgTxt_Red = Kit.Text("Text_Red", panel);
            results.resultsMsgTxt_Blue = Kit.Text("Text_Blue", panel);
            results.resultsMsgTxt_Tie = Kit.Text("Text_Tie", panel);
            results.returnToLobbyBtn = Kit.Button("Button_Lobby", panel, "LOBBY");
        }

        static void Chat(Transform canvas)
        {
            var chat = Kit.Add<mgChat>("Chat", canvas);
            // Kit.Scroll hands back the scroll content transform, and the chat text is placed
            // inside it so long chat scrolls.
            chat.scrollRect = Kit.Scroll("Scroll_Chat", chat.transform, out var content);
            chat.chatText = Kit.Text("Text_Chat", content);
            chat.inputField = Kit.Input("Input_Chat", chat.transform);
        }

        static void Pause(Transform canvas)
        {
            var pause = Kit.Add<PauseMenuPanel>("PauseMenu", canvas);
            pause.panel = Kit.Go("Panel_Pause", pause.transform);
            var graphics = Kit.Add<GraphicsPanel>("Panel_Graphics", pause.panel.transform);
            // Each of the three options gets its own toggle and its own SetPref, whose prefName is
            // the option string, such as "water".
            foreach (var option in new[] { "shadows", "water", "postFX" })
            {
                var toggle = Kit.Add<UnityEngine.UI.Toggle>("Toggle_" + option, graphics.transform);
                var pref = toggle.gameObject.AddComponent<SetPref>();
                pref.prefName = option;
                // The lambda captures this iteration's toggle and pref, because foreach variables
                // are fresh per pass, so each toggle updates only its own pref. The bool argument
                // is ignored and setToggle is handed the toggle itself.
                toggle.onValueChanged.AddListener(_ => pref.setToggle(toggle));
            }
            // Like the HUD buttons, these resolve PauseMenuPanel.s at click time.
            Kit.Button("Button_Resume", pause.panel.transform, "RESUME", () => PauseMenuPanel.s.ClosePauseMenu());
            Kit.Button("Button_Lobby", pause.panel.transform, "LOBBY", () => PauseMenuPanel.s.ReturnToLobby());
        }

        /// <summary>Lobby chat stays in the scene so the match can take the player off the lobby list.</summary>
        static void LobbyPresence(Transform canvas)
        {
            var chat = Kit.Add<SuperChat>("SuperChat", canvas);
            chat.chatPanel = Kit.Go("Panel_LobbyChat", chat.transform, false);
            chat.scrollRect = Kit.Scroll("Scroll_LobbyChat", chat.chatPanel.transform, out var content);
            // msgBtnContainer is the scroll content's object, so anything added there lies inside
            // the lobby chat's scroll view.
            chat.msgBtnContainer = content.gameObject;
            chat.msgBtnPrefab = LobbyScene.MsgBtnPrefab;
            chat.inputField = Kit.Input("Input_LobbyChat", chat.chatPanel.transform);
        }

        /// <summary>A status marker over the world object it follows, on the HUD canvas.</summary>
        public static void Marker(string name, Transform hud, Transform follow)
        {
            var marker = Kit.Add<UIFollowObj>(name, hud);
            // The RectTransform is added so the marker can be placed as a UI element on the
            // canvas. followTF is the world object it tracks.
            marker.gameObject.AddComponent<RectTransform>();
            marker.followTF = follow;
        }
    }
}
