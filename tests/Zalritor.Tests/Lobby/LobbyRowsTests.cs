using System.Collections.Generic;
using Xunit;
using Zalritor.Net;
using Zalritor.UI;

namespace Zalritor.Tests.Lobby;

public class LobbyRowsTests
{
    [Fact]
    public void LeadersScaleXpAndKeepTheirServerRank()
    {
        var rows = LobbyLeaderRows.Parse(new[] { "Bob,1001,US", "broken", "Ann,200", "Cy,abc,FR", "" }, 1.5f, 50f);

        Assert.Equal(2, rows.Count);
        Assert.Equal(
            "[{\"rank\":1,\"nickname\":\"Bob\",\"flag\":\"US\",\"xp\":1501,\"xpText\":\"1,501\",\"level\":5}," +
            "{\"rank\":3,\"nickname\":\"Ann\",\"flag\":\"\",\"xp\":300,\"xpText\":\"300\",\"level\":3}]",
            LobbyLeaderRows.ToJsonArray(rows));
    }

    [Fact]
    public void LeadersStopAtTheRowLimit()
    {
        var list = new string[250];
        for (int i = 0; i < list.Length; i++) list[i] = "P" + i + ",10,US";

        var rows = LobbyLeaderRows.Parse(list, 1f, 50f);

        Assert.Equal(LobbyLeaderRows.MaxRows, rows.Count);
        Assert.Equal(LobbyLeaderRows.MaxRows, rows[rows.Count - 1].Rank);
    }

    [Fact]
    public void OccupantRowsEscapeTheirText()
    {
        var json = LobbyOccupantRows.ToJsonArray(new List<LobbyOccupantRows.Row>
        {
            new LobbyOccupantRows.Row { Nickname = "A\"ce", UserId = "A\"ce", Location = "Bayou", RoomId = "r1", Full = true, IsFriend = true },
            null,
        });

        Assert.Equal(
            "[{\"nickname\":\"A\\\"ce\",\"userId\":\"A\\\"ce\",\"login\":\"\",\"location\":\"Bayou\",\"inLobby\":false," +
            "\"roomId\":\"r1\",\"full\":true,\"noRoom\":false,\"isFriend\":true}]",
            json);
    }

    [Fact]
    public void StaffArePinnedIntoTheFriendsListOnce()
    {
        var rows = new List<LobbyFriendRows.Row>
        {
            new LobbyFriendRows.Row { UserId = "u7", Nickname = "AdminUser", Status = "online" },
        };

        var merged = LobbyFriendRows.MergePinnedStaff(rows, "adminuser2");

        Assert.Single(rows);
        Assert.Single(merged);
        var withStranger = LobbyFriendRows.MergePinnedStaff(new List<LobbyFriendRows.Row>(), "bob");
        Assert.Equal(
            "[{\"userId\":\"adminuser\",\"nickname\":\"adminuser\",\"status\":\"offline\",\"offline\":true}," +
            "{\"userId\":\"adminuser2\",\"nickname\":\"adminuser2\",\"status\":\"offline\",\"offline\":true}]",
            LobbyFriendRows.ToJsonArray(withStranger));
    }

    [Theory]
    [InlineData("Ace,bob, Cy ,,dan", 2)]
    [InlineData("", 0)]
    [InlineData(null, 0)]
    public void RoomMatesCountFriendsAmongTheRoomNicknames(string csv, int expected)
    {
        var friends = LobbyRoomMates.BuildFriendSet(new List<LobbyFriendRows.Row>
        {
            new LobbyFriendRows.Row { Nickname = "ace" },
            new LobbyFriendRows.Row { Nickname = "Cy" },
            new LobbyFriendRows.Row { Nickname = " " },
        });

        Assert.Equal(expected, LobbyRoomMates.CountFromCsv(csv, friends));
    }

    [Fact]
    public void ResultRowsKeepEachValuesKind()
    {
        var row = new NetworkProperties();
        row["playerId"] = 3;
        row["rank"] = 1;
        row["name"] = "Bob";
        row["kills"] = "4";
        row["xpEarned"] = "+120";
        row["teamName"] = "Red";
        row["isClient"] = true;

        var json = ResultsRows.ToJsonArray(new[] { row, null });

        Assert.Equal(
            "[{\"playerId\":3,\"rank\":1,\"name\":\"Bob\",\"flags\":null,\"kills\":\"4\",\"deaths\":null,\"goals\":null," +
            "\"xp\":null,\"xpEarned\":\"+120\",\"total\":null,\"level\":null,\"teamName\":\"Red\",\"isClient\":true}]",
            json);
        Assert.Equal("[]", ResultsRows.ToJsonArray(null));
    }
}
