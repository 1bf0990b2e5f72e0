using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json.Linq;
using StandIn.Servers;
using UnityEngine.StandIn;
using Xunit;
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
