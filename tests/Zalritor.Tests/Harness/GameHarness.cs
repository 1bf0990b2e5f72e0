using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;
using StandIn.Servers;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Zalritor.Net;
using Zalritor.Net.Colyseus;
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

        /// <summary>Steps frames until <paramref name="condition"/> holds; fails the test on timeout.</summary>
        public void Until(Func<bool> condition, string what, int maxFrames = 1500)
        {
            Assert.True(Engine.StepUntil(condition, maxFrames), "timed out waiting for " + what);
        }

        /// <summary>The latest JSON value the page got for <paramref name="key"/>, or null.</summary>
        public string State(string key) => state.TryGetValue(key, out var v) ? v : null;

        /// <summary>Connects the page to the UI relay (once the lobby has opened it).</summary>
        public void OpenPage()
        {
            if (page != null) return;
            Until(() => WebGLPageTransport.s != null && WebGLPageTransport.s.RelayPort != null, "the UI relay");
            page = new ClientWebSocket();
            var connect = page.ConnectAsync(new Uri("ws://127.0.0.1:" + WebGLPageTransport.s.RelayPort + "/"), CancellationToken.None);
            Until(() => connect.IsCompleted, "the page connection");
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
            Until(() => send.IsCompleted, "sending " + command);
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

        /// <summary>
        /// Steps frames at about four times real speed (a 1/60 s frame, then a 4 ms sleep) until
        /// <paramref name="condition"/> holds, so network replies arrive within a few frames of game
        /// time; fails the test after <paramref name="seconds"/> of wall time.
        /// </summary>
        public void Paced(Func<bool> condition, string what, double seconds = 30)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out waiting for " + what);
                Engine.Step(1);
                Thread.Sleep(4);
            }
        }

        /// <summary>
        /// Another game's client joining this game's room, as its own ColyseusProvider: it publishes
        /// <paramref name="props"/> as its player properties and spawns the network player, of which
        /// this game makes a full copy. Its own copies of the room's players are bare objects (a
        /// NetworkView and what <paramref name="dress"/> adds). The session's callback targets are
        /// this game's, so the other client's join and leave callbacks are kept from them.
        /// </summary>
        public OtherClient JoinAsOtherClient(NetworkProperties props, Action<GameObject> dress = null)
        {
            var prefab = Engine.BuildPrefab(() =>
            {
                var go = new GameObject(Zalritor.Start.GameAssets.NetPlayerName);
                go.AddComponent<NetworkView>();
                dress?.Invoke(go);
                return go;
            });
            var registry = ScriptableObject.CreateInstance<NetworkPrefabRegistry>();
            typeof(NetworkPrefabRegistry).GetField("_entries", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(registry, new[] { new NetworkPrefabRegistry.Entry { name = Zalritor.Start.GameAssets.NetPlayerName, prefab = prefab } });
            var other = new OtherClient { Net = new ColyseusProvider(Servers.BaseUrl, registry, null) };
            other.Quietly(() =>
            {
                other.Net.Connect(Zalritor.Game.gameVersion);
                other.Net.JoinRoom(NetworkSession.Room.Name);
                Paced(() => other.Net.LocalPlayer != null, "the other client's welcome");
            });
            other.Net.SetPlayerProperties(other.Net.LocalPlayer.ActorId, props);
            other.View = other.Net.Instantiate(Zalritor.Start.GameAssets.NetPlayerName, Vector3.zero, Quaternion.identity, 0, null).GetComponent<NetworkView>();
            Paced(() => other.View.ViewId > 0 && Zalritor.Game.s.getPlayerWithActorID(other.Net.LocalPlayer.ActorId) != null, "the other client's player in this game");
            return other;
        }

        /// <summary>A second client in the room (see <see cref="JoinAsOtherClient"/>).</summary>
        public sealed class OtherClient : IDisposable
        {
            public ColyseusProvider Net;
            public NetworkView View;

            /// <summary>This game's copy of the other client's player.</summary>
            public Player Player => Zalritor.Game.s.getPlayerWithActorID(Net.LocalPlayer.ActorId);

            public void Rpc(string method, RpcTarget target, params object[] args) => Net.SendRpc(View, method, target, args);

            internal void Quietly(Action action)
            {
                var targets = NetworkSession.CallbackTargets;
                NetworkSession.CallbackTargets = new HashSet<GameObject>();
                try { action(); }
                finally { NetworkSession.CallbackTargets = targets; }
            }

            public void Dispose() => Quietly(Net.Dispose);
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
