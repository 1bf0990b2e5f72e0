using System.Reflection;
using UnityEngine.StandIn;
using Xunit;
using Zalritor.Net;
using Zalritor.Tests.Harness;

namespace Zalritor.Tests.Match;

/// <summary>In-game chat between the hosting game and a peer over the room server.</summary>
[Collection("Engine")]
public class ChatTests
{
    /// <summary>What Enter does in the chat box: the typed line goes out (mgChat.SendChat).</summary>
    static void Type(string line)
    {
        mgChat.s.inputField.text = line;
        typeof(mgChat).GetMethod("SendChat", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(mgChat.s, new object[] { RpcTarget.All });
    }

    [Fact]
    public void LinesTravelByRpcBothWaysAndAdminCommandsStayLocal()
    {
        using var game = GameHarness.SignedOut();
        ArenaPeer.HostArena(game, "red");
        using var peer = ArenaPeer.Join(game, "peer1");
        peer.Spawn(game, "blue");

        Type("hello blue");
        game.Until(() => peer.LastRpc("ReceiveProtectedChatMessage") != null, "the line at the peer");
        var line = "[" + phpLogin.formNickname + "] hello blue";
        Assert.Equal(new[] { line, phpLogin.formLogin }, new[] { (string)peer.LastRpc("ReceiveProtectedChatMessage")[0], (string)peer.LastRpc("ReceiveProtectedChatMessage")[1] });
        Assert.Equal(line, mgChat.s.messages[^1]);

        peer.Rpc("ReceiveProtectedChatMessage", "[peer1] hi red", "peer1", "");
        game.Until(() => mgChat.s.messages[^1] == "[peer1] hi red", "the peer's line");
        Assert.Contains("[peer1] hi red", mgChat.s.chatText.text);

        Type("/console");
        Engine.Step(60);
        Assert.True(Admin.s.consolePanel.activeSelf);
        Assert.Single(peer.Rpcs, r => r.Method == "ReceiveProtectedChatMessage");
    }
}
