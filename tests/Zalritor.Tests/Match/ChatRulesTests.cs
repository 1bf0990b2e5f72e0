/*
 * Checks the match chat, built piece by piece with MatchRig and running on FakeNet. It covers the
 * 25-line buffer, blocking by nickname, logins blocked from the lobby chat, and sending while
 * chat-banned. Because FakeNet records RPCs without delivering them, a sent line only reaches the
 * local buffer when the chat adds it itself.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Zalritor.Net;

namespace Zalritor.Tests.Match;

/// <summary>The in-match chat of the local client (nickname "Me"), with another player in the room.</summary>
[Collection("Engine")]
public class ChatRulesTests
{
    /// <summary>
    /// Wires the chat's text, input and scroll parts by hand, next to an Admin object, and returns
    /// the chat.
    /// </summary>
    static mgChat Chat()
    {
        MatchRig.Add<Admin>("Admin");
        var chat = MatchRig.Add<mgChat>("Chat");
        chat.chatText = MatchRig.Add<Text>("ChatText");
        chat.inputField = MatchRig.Add<InputField>("ChatInput");
        chat.scrollRect = MatchRig.Add<ScrollRect>("ChatScroll");
        chat.scrollRect.verticalScrollbar = MatchRig.Add<Scrollbar>("ChatBar");
        return chat;
    }

    [Fact]
    public void TheBufferKeepsTheLast25Lines()
    {
        using var rig = new MatchRig();
        var chat = Chat();

        // With 26 lines added, the first line is dropped, and each kept line ends in a newline in
        // the chat text.
        for (int i = 1; i <= 26; i++) chat.AddMessage("[p2] line " + i);

        Assert.Equal(25, chat.messages.Count);
        Assert.StartsWith("[p2] line 2\n", chat.chatText.text);
        Assert.EndsWith("[p2] line 26\n", chat.chatText.text);
    }

    [Fact]
    public void BlockingANicknameRemovesItsLinesAndDropsItsNextOnes()
    {
        using var rig = new MatchRig();
        var chat = Chat();
        // The block list is a private static field, read by reflection so the finally block can
        // empty it and keep this test's block from carrying into other tests.
        var blocked = (List<string>)typeof(mgChat).GetField("blockedNicks", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        try
        {
            chat.AddMessage("[spammer] buy");
            chat.AddMessage("[p2] hi");

            chat.removeMsgsWithNick("spammer");
            chat.AddMessage("[spammer] buy again");

            // Lines already shown from the blocked nickname become [REMOVED], and its later lines
            // are not added at all.
            Assert.Equal(new[] { "[REMOVED]", "[p2] hi" }, chat.messages);
        }
        finally { blocked.Clear(); }
    }

    [Fact]
    public void LoginsBlockedInTheLobbyAreDroppedInTheMatch()
    {
        using var rig = new MatchRig();
        var chat = Chat();
        var other = rig.AddPlayer(2, "blue");
        var lobby = MatchRig.Add<SuperChat>("SuperChat");
        var row = MatchRig.Add<MsgBtn>("Row");
        row.login = "troll";
        lobby.msgBtns.Add(row);
        string chatPath = phpLogin.phpChatPath;
        // The chat endpoint points at a local address for the duration of the block call and is
        // restored afterwards.
        phpLogin.phpChatPath = "http://127.0.0.1:9/"; // the request itself is not awaited
        try
        {
            lobby.ModActionByLogin("troll", "block");
        }
        finally { phpLogin.phpChatPath = chatPath; }

        // The bracketed name "Troll" differs from the login "troll", so the line is dropped
        // because of the login argument.
        MatchRig.Rpc(other.netPlayer, "ReceiveProtectedChatMessage", "[Troll] spam", "troll", "");
        MatchRig.Rpc(other.netPlayer, "ReceiveProtectedChatMessage", "[p2] gg", "p2", "");

        Assert.Equal(new[] { "[p2] gg" }, chat.messages);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ChatBannedPlayersOnlySeeTheirOwnEcho(bool banned)
    {
        using var rig = new MatchRig();
        var chat = Chat();
        rig.AddPlayer(1, "red", isClient: true);
        phpLogin.formNickname = "Me";
        phpLogin.chatBanned = banned;
        chat.inputField.text = "hello";

        // SendChat is private, so the rig calls it by name with the target that Enter passes.
        MatchRig.Call(chat, "SendChat", RpcTarget.All); // what Enter does

        // A banned player's line appears only locally and is never sent; an unbanned line goes out
        // to All but, under FakeNet, never comes back into the buffer.
        Assert.Equal(banned ? new[] { "[Me] hello" } : new string[0], chat.messages);
        Assert.Equal(banned ? 0 : 1, rig.Net.Rpcs.Count(r => r.Method == "ReceiveProtectedChatMessage" && r.Target == RpcTarget.All && (string)r.Args[0] == "[Me] hello"));
        // The input box is cleared in both cases.
        Assert.Equal("", chat.inputField.text);
    }
}
