using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json.Linq;
using StandIn.Servers;
using UnityEngine.StandIn;
using Zalritor.Net;
using Zalritor.UI;

namespace Zalritor.Tests.Harness
{
    /// <summary>
    /// One game as its start runs it: the stand-in servers in-process on a free port, the engine
    /// booted with the start's assets and scenes, and a page on the UI relay that sends commands
    /// and keeps the latest value of every state key it receives.
    /// </summary>
    public sealed class GameHarness : IDisposable
    {
        public readonly StandInServers Servers;
        public readonly string DataDir;
        readonly bool ownServers;
        ClientWebSocket page;
        readonly ConcurrentDictionary<string, string> state = new ConcurrentDictionary<string, string>();

        public GameHarness(StandInServers servers = null)
        {
            ownServers = servers == null;
            Servers = servers ?? StandInServers.Start("http://127.0.0.1:0");
            DataDir = Directory.CreateTempSubdirectory("zalritor-test-").FullName;
            Zalritor.Start.Program.Boot(DataDir, Servers.BaseUrl);
            Engine.Step(2);
        }

        /// <summary>
        /// A game whose lobby starts signed out. The account statics (phpLogin.logged, lockForms, ...)
        /// outlive a boot in one test process, so a previous game's account is logged out the game's own way.
        /// </summary>
        public static GameHarness SignedOut(StandInServers servers = null)
        {
            var game = new GameHarness(servers);
            if (phpLogin.logged || phpLogin.lockForms) phpLogin.logout();
            return game;
        }

        /// <summary>A game at the login form once it is connected, as a player first sees it.</summary>
        public static GameHarness AtLoginForm(StandInServers servers = null)
        {
            var game = SignedOut(servers);
            game.OpenPage();
            Frames.Until(() => NetworkSession.IsConnected && game.State("auth.logged") == "false", "the login form");
            return game;
        }

        /// <summary>Signs in as a guest from the login form.</summary>
        public GameHarness PlayAsGuest()
        {
            Command("play-as-guest");
            Frames.Until(() => State("auth.logged") == "true", "guest login");
            return this;
        }

        public static GameHarness Guest(StandInServers servers = null) => AtLoginForm(servers).PlayAsGuest();

        /// <summary>
        /// A guest who created a room on map <paramref name="mapIndex"/> of maps.json (0 Arena, 1 Soccar,
        /// 2 Race1), pressed GO in the garage and, where the map asks, took <paramref name="team"/> from
        /// its team menu; back once the client has spawned.
        /// </summary>
        public static GameHarness Host(int mapIndex = 0, string team = "red", double? roundSeconds = null)
        {
            var game = Guest();
            game.Command("create-room", new { mapIndex });
            Frames.Until(() => game.State("garage.phase") != null, "the garage");
            if (roundSeconds != null) Zalritor.Start.GameAssets.Settings.totalTimePerRound = roundSeconds.Value;
            game.Command("garage-go");
            Frames.Until(() => CanvasGame.s != null && (Zalritor.Game.s.hasClient || CanvasGame.s.chooseTeamPanel.activeInHierarchy), "the team menu");
            if (!Zalritor.Game.s.hasClient) game.Command("choose-team", new { team });
            Frames.Until(() => Zalritor.Game.s.hasClient && Zalritor.Game.s.client.curEntity != null, "the client's spawn");
            return game;
        }

        /// <summary>The latest JSON value the page got for <paramref name="key"/>, or null.</summary>
        public string State(string key) => state.TryGetValue(key, out var v) ? v : null;

        /// <summary>Connects the page to the UI relay (once the lobby has opened it).</summary>
        public void OpenPage()
        {
            if (page != null) return;
            Frames.Until(() => WebGLPageTransport.s != null && WebGLPageTransport.s.RelayPort != null, "the UI relay");
            page = new ClientWebSocket();
            var connect = page.ConnectAsync(new Uri("ws://127.0.0.1:" + WebGLPageTransport.s.RelayPort + "/"), CancellationToken.None);
            Frames.Until(() => connect.IsCompleted, "the page connection");
            connect.GetAwaiter().GetResult();
            _ = Task.Run(ReadFrames);
        }

        /// <summary>Sends a command as the page does: {"method":"unity.ui.command","params":{command,payload}}.</summary>
        public void Command(string command, object payload = null)
        {
            OpenPage();
            var msg = new JObject
            {
                ["method"] = "unity.ui.command",
                ["params"] = new JObject { ["command"] = command, ["payload"] = payload == null ? new JObject() : JToken.FromObject(payload) },
            };
            var send = page.SendAsync(Encoding.UTF8.GetBytes(msg.ToString(Newtonsoft.Json.Formatting.None)), WebSocketMessageType.Text, true, CancellationToken.None);
            Frames.Until(() => send.IsCompleted, "sending " + command);
        }

        async Task ReadFrames()
        {
            var buffer = new byte[1 << 16];
            var text = new StringBuilder();
            while (page.State == WebSocketState.Open)
            {
                WebSocketReceiveResult r;
                try { r = await page.ReceiveAsync(buffer, CancellationToken.None); }
                catch (Exception) { return; }
                if (r.MessageType == WebSocketMessageType.Close) return;
                text.Append(Encoding.UTF8.GetString(buffer, 0, r.Count));
                if (!r.EndOfMessage) continue;
                var frame = JObject.Parse(text.ToString());
                text.Clear();
                if ((string)frame["method"] != "unity.ui.frame") continue;
                foreach (var p in ((JObject)frame["params"]["state"]).Properties())
                    state[p.Name] = p.Value.ToString(Newtonsoft.Json.Formatting.None);
            }
        }

        public void Dispose()
        {
            try { page?.Abort(); } catch (Exception) { }
            UnityEngine.Application.Quit();
            try { Engine.Step(1); } catch (Exception) { }
            if (ownServers) Servers.Dispose();
            try { Directory.Delete(DataDir, true); } catch (Exception) { }
        }
    }
}
