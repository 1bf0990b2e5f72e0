/*
 * Unit tests for the Nakama social helpers: building and parsing room-invite JSON, mapping
 * presence flags to a status string, gating sends on one open socket while holding a deferred room
 * presence, and discarding replies that belong to an older sign-in or socket.
 */
using Xunit;
using Zalritor.Net.Nakama;

namespace Zalritor.Tests.Social;

public class SocialProviderTests
{
    [Fact]
    public void InvitePayloadRoundTripsAndRejectsForeignOrRoomlessJson()
    {
        // A null nickname is stored as "Player", which the parse below reads back.
        var json = SocialRoomInvitePayload.Build("u1", null, "room-7", "Arena", "blue");
        Assert.True(SocialRoomInvitePayload.TryParse(json, out var invite));
        Assert.Equal(("u1", "Player", "room-7", "Arena", "blue"),
            (invite.FromUserId, invite.FromNickname, invite.RoomId, invite.MapName, invite.TeamName));

        // The type marker match is case-sensitive, so the upper-cased marker is rejected.
        Assert.False(SocialRoomInvitePayload.TryParse(json.Replace("tankoff_room_invite", "TANKOFF_ROOM_INVITE"), out _));
        // Build accepts an empty room id, but TryParse rejects it.
        Assert.False(SocialRoomInvitePayload.TryParse(SocialRoomInvitePayload.Build("u1", "Ann", "", "Arena"), out _));
        Assert.False(SocialRoomInvitePayload.TryParse("[1,2]", out _));
        // Bare JSON carrying only type and roomId parses; the missing nickname then defaults to
        // "Friend", not "Player".
        Assert.True(SocialRoomInvitePayload.TryParse("{\"type\":\"tankoff_room_invite\",\"roomId\":\"r\"}", out var bare));
        Assert.Equal("Friend", bare.FromNickname);
    }

    /// <summary>
    /// Live outranks in-game, which outranks online, even when the online flag is false.
    /// </summary>
    [Theory]
    [InlineData(true, true, true, "live")]
    [InlineData(false, true, false, "in-game")]
    [InlineData(true, false, false, "online")]
    [InlineData(false, false, false, "offline")]
    public void FriendStatusPrefersLiveThenInGame(bool online, bool inGame, bool live, string status)
    {
        Assert.Equal(status, SocialFriendStatus.FromOnlineFlag(online, inGame, live));
    }

    [Fact]
    public void SocketGateSendsOnlyOnTheOpenSocketAndHandsOutTheLatestDeferredPresenceOnce()
    {
        var gate = new SocialSocketGate();
        Assert.False(gate.CanSend(null));
        var socket = new object();
        // After this, CanSend is true only for this socket instance.
        gate.MarkOpen(socket);
        Assert.True(gate.CanSend(socket));
        Assert.False(gate.CanSend(new object()));

        // The second deferral replaces the first; taking it clears it, and a failed take returns
        // null.
        gate.DeferRoomPresence("r1", "Arena");
        gate.DeferRoomPresence("r2", "Race");
        Assert.True(gate.TryTakeDeferredRoomPresence(out var room, out var map));
        Assert.Equal(("r2", "Race"), (room, map));
        Assert.False(gate.TryTakeDeferredRoomPresence(out room, out map));
        Assert.Null(room);

        gate.Reset();
        Assert.False(gate.CanSend(socket));
    }

    [Fact]
    public void OperationGuardDropsRepliesFromAnEarlierSignInOrSocket()
    {
        object session = new object(), socket = new object();
        // A reply counts as current only when both the sign-in counter and the session match; the
        // six-argument overload also requires the same socket.
        Assert.True(SocialOperationGuard.IsCurrent(3, session, 3, session));
        Assert.False(SocialOperationGuard.IsCurrent(2, session, 3, session));
        Assert.False(SocialOperationGuard.IsCurrent(3, session, 3, new object()));
        Assert.True(SocialOperationGuard.IsCurrent(3, session, socket, 3, session, socket));
        Assert.False(SocialOperationGuard.IsCurrent(3, session, socket, 3, session, new object()));
    }
}
