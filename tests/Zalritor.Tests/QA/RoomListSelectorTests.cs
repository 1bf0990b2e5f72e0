using Xunit;
using Zalritor.QA;

namespace Zalritor.Tests.QA;

public class RoomListSelectorTests
{
    static RoomListSelector.Candidate Room(string id, string map = "Arena", int players = 1, int min = 0, int max = -1) =>
        new RoomListSelector.Candidate { roomId = id, mapName = map, playerCount = players, minLevel = min, maxLevel = max };

    [Fact]
    public void EmptyOrOnlyOwnRoomIsRefusedWithAReason()
    {
        Assert.False(RoomListSelector.TrySelect(new List<RoomListSelector.Candidate>(), null, out var chosen, out var refusal));
        Assert.Null(chosen);
        Assert.Equal(RoomListSelector.RefusalNoRooms, refusal);
        Assert.False(RoomListSelector.TrySelect(new List<RoomListSelector.Candidate> { Room("mine") }, "mine", out _, out refusal));
        Assert.Equal(RoomListSelector.RefusalNoEligible, refusal);
    }

    [Fact]
    public void PicksTheFullestOtherRoomWithAnOpenLevelBand()
    {
        var rooms = new List<RoomListSelector.Candidate>
        {
            Room("mine", players: 9),
            Room("", players: 8),
            Room("closedBand", players: 7, min: 10, max: 5),
            Room("a", players: 3),
            Room("unbounded", players: 4, min: 20, max: -1),
            Room("b", players: 4, min: 1, max: 30),
        };
        Assert.True(RoomListSelector.TrySelect(rooms, "mine", out var chosen, out var refusal));
        Assert.Equal("unbounded", chosen.roomId); // ties keep the first listed
        Assert.Null(refusal);
    }

    [Fact]
    public void QuickJoinPrefersTheSavedMapThenAnyRoom()
    {
        var rooms = new List<RoomListSelector.Candidate> { Room("busy", "Race", 6), Room("calm", "Arena", 2) };
        Assert.True(RoomListSelector.TrySelectQuickJoin(rooms, "Arena", out var chosen, out _));
        Assert.Equal("calm", chosen.roomId);
        Assert.True(RoomListSelector.TrySelectQuickJoin(rooms, "Soccar", out chosen, out _));
        Assert.Equal("busy", chosen.roomId);
        Assert.False(RoomListSelector.TrySelectQuickJoin(new List<RoomListSelector.Candidate>(), "Arena", out _, out var refusal));
        Assert.Equal(RoomListSelector.RefusalNoRooms, refusal);
    }

    [Fact]
    public void RosterSummaryCountsBotsAndFlagsDuplicates()
    {
        var summary = RosterSummary.Summarize(new List<(int actorId, bool isBot, string nickname)>
        {
            (1, false, "Ann"), (2, true, "Bot"), (2, true, "Bot"), (3, false, "ann"),
        });
        Assert.Equal((4, 2, 2), (summary.total, summary.humans, summary.bots));
        Assert.Equal((3, true), (summary.distinctActors, summary.hasDuplicateActor));
        Assert.Equal((3, true), (summary.distinctNames, summary.hasDuplicateName));

        var clean = RosterSummary.Summarize(new List<(int, bool, string)> { (1, false, "Ann") });
        Assert.False(clean.hasDuplicateActor || clean.hasDuplicateName);
        Assert.Equal(0, RosterSummary.Summarize(new List<(int, bool, string)>()).total);
    }
}
