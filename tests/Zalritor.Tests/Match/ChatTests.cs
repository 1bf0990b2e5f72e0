/*
 * Tests chat end to end between a hosted game and a peer client. A typed line reaches the peer
 * with the sender's login, the peer's line shows locally, and slash commands act on the admin
 * console without being sent to the room.
 */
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
        // SendChat is private, so reflection invokes it on the live chat with RpcTarget.All.
        typeof(mgChat).GetMethod("SendChat", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(mgChat.s, new object[] { RpcTarget.All });
    }

    [Fact]
    public void LinesTravelByRpcBothWaysAndAdminCommandsStayLocal()
    {
        using var game = GameHarness.Host();
        using var peer = OtherClient.Join(game, "peer1");
        peer.Spawn("blue");

        Type("hello blue");
        Frames.Until(() => peer.LastRpc("ReceiveProtectedChatMessage") != null, "the line at the peer");
        var line = "[" + phpLogin.formNickname + "] hello blue";
        // The peer receives the formatted line first and the sender's login second.
        Assert.Equal(new[] { line, phpLogin.formLogin }, new[] { (string)peer.LastRpc("ReceiveProtectedChatMessage")[0], (string)peer.LastRpc("ReceiveProtectedChatMessage")[1] });
        Assert.Equal(line, mgChat.s.messages[^1]);

        peer.Rpc("ReceiveProtectedChatMessage", RpcTarget.All, "[peer1] hi red", "peer1", "");
        Frames.Until(() => mgChat.s.messages[^1] == "[peer1] hi red", "the peer's line");
        Assert.Contains("[peer1] hi red", mgChat.s.chatText.text);

        Admin.s.addLine("a logged line");
        Type("/console");
        Type("/clear");
        // Sixty frames run so that any RPC the slash commands might send would have time to reach
        // the peer.
        Engine.Step(60);
        Assert.True(Admin.s.consolePanel.activeSelf);
        Assert.Equal("", Admin.s.consoleTxt.text);
        // The peer still has only the one chat RPC, so neither /console nor /clear was sent to the
        // room.
        Assert.Single(peer.Rpcs, r => r.Method == "ReceiveProtectedChatMessage");
    }
}
