using System.Collections.Generic;
using Xunit;
using Zalritor.Net.Nakama;
using Zalritor.UI;

namespace Zalritor.Tests.Lobby;

public class LobbyTeamActionsTests
{
    [Fact]
    public void TheLeaderRemovesAMemberOfTheRoom()
    {
        int sent = 0;

        var ok = LobbyTeamActions.TryRequestRemoval(true, true, 1, 7, new List<int> { 1, 7 }, target => sent = target, out var reason);

        Assert.True(ok);
        Assert.Null(reason);
        Assert.Equal(7, sent);
    }

    [Theory]
    [InlineData(false, true, 1, 7, "Join a room first.")]
    [InlineData(true, false, 1, 7, "Only the team leader can remove members.")]
    [InlineData(true, true, 1, 1, "You cannot remove yourself.")]
    [InlineData(true, true, 1, 9, "That player is not in this room.")]
    [InlineData(true, true, 1, 0, "That player is not in this room.")]
    public void OtherRemovalsAreRefusedWithAReason(bool inRoom, bool master, int local, int target, string expected)
    {
        bool sent = false;

        var ok = LobbyTeamActions.TryRequestRemoval(inRoom, master, local, target, new List<int> { 1, 7 }, _ => sent = true, out var reason);

        Assert.False(ok);
        Assert.False(sent);
        Assert.Equal(expected, reason);
    }

    [Theory]
    [InlineData(1, 7, 7, 1, true)]   // the master names this client
    [InlineData(1, 7, 8, 1, false)]  // names someone else
    [InlineData(2, 7, 7, 1, false)]  // sender is not the master
    [InlineData(7, 7, 7, 7, false)]  // the master cannot remove itself
    [InlineData(0, 0, 0, 0, false)]  // no actors known
    public void OnlyTheMastersRemovalOfThisClientIsHonored(int from, int local, int target, int master, bool expected)
    {
        bool left = false;

        var removed = LobbyTeamActions.TryHonorRemoval(from, local, target, master, () => left = true);

        Assert.Equal(expected, removed);
        Assert.Equal(expected, left);
    }

    [Fact]
    public void AFriendWithoutAnAdvertisedRoomCannotBeFollowed()
    {
        bool joined = false;

        var ok = LobbyTeamActions.TryJoinAdvertisedTeam(new NoOpSocialProvider(), "u7", (room, map) => joined = true, out var reason);

        Assert.False(ok);
        Assert.False(joined);
        Assert.Equal("That friend is not in a room right now.", reason);
        Assert.False(LobbyTeamActions.TryJoinAdvertisedTeam(new NoOpSocialProvider(), "", (room, map) => joined = true, out reason));
        Assert.Equal("Choose a friend first.", reason);
    }
}
