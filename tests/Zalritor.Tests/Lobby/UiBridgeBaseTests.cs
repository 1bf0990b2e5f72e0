using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Zalritor.UI;

namespace Zalritor.Tests.Lobby;

/// <summary>A page connected to the UI relay sees only the keys that changed, once per frame.</summary>
[Collection("Engine")]
public class UiBridgeBaseTests
{
    private sealed class TestBridge : UiBridgeBase
    {
        public readonly Dictionary<string, string> Values = new Dictionary<string, string>();

        protected override string SessionId => "test-session";

        private void Start() => Transport = WebGLPageTransport.s;

        protected override void PublishFrame()
        {
            BeginFrame();
            foreach (var pair in Values) Stage(pair.Key, pair.Value);
            FlushFrame();
        }
    }

    [Fact]
    public void OnlyChangedKeysGoOutBatchedOncePerFrame()
    {
        Engine.Boot();
        Engine.RegisterScene("Lobby", () =>
        {
            var go = new GameObject("BrariviaUIBridge");
            go.AddComponent<WebGLPageTransport>();
            go.AddComponent<TestBridge>();
        });
        Engine.Step();
        var bridge = UnityEngine.Object.FindObjectOfType<TestBridge>();
        bridge.Values["phase"] = "\"lobby\"";
        bridge.Values["player.level"] = "3";

        using var page = new ClientWebSocket();
        page.ConnectAsync(new Uri("ws://127.0.0.1:" + WebGLPageTransport.s.RelayPort), CancellationToken.None).Wait(5000);
        var inbox = new BlockingCollection<string>();
        Task.Run(() => ReceiveLoop(page, inbox));
        string first = null;
        Assert.True(Engine.StepUntil(() => inbox.TryTake(out first), 5000), "a first frame");
        Assert.Contains("\"sessionId\":\"test-session\"", first);
        Assert.Contains("\"phase\":\"lobby\"", first);
        Assert.Contains("\"player.level\":3", first);

        Engine.Step(5);
        Assert.False(inbox.TryTake(out _, 200));

        bridge.Values["player.level"] = "4";
        bridge.PublishNow();
        bridge.Values["player.level"] = "5";
        bridge.PublishNow();
        Engine.Step();
        Assert.True(inbox.TryTake(out var next, 10000));
        Assert.Equal(
            "{\"method\":\"unity.ui.frame\",\"params\":{\"sessionId\":\"test-session\",\"state\":{\"player.level\":5}}}",
            next);
        Assert.False(inbox.TryTake(out _, 200));
    }

    private static async Task ReceiveLoop(ClientWebSocket page, BlockingCollection<string> inbox)
    {
        var buffer = new byte[65536];
        try
        {
            while (page.State == WebSocketState.Open)
            {
                var result = await page.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) return;
                inbox.Add(Encoding.UTF8.GetString(buffer, 0, result.Count));
            }
        }
        catch (WebSocketException) { }
        catch (ObjectDisposedException) { }
    }
}
