/*
 * Builds a MatchRig room with a GameManager and checks two of its rules. The first is which team
 * GetWeakerTeam picks from player counts and the room's kill totals. The second is how
 * sortThePlayerList orders the results rows and scales their earned XP.
 */
using Xunit;
using Zalritor.Net;

namespace Zalritor.Tests.Match;

using Game = global::Zalritor.Game;

[Collection("Engine")]
public class TeamBalanceAndResultsTests
{
    [Theory]
    [InlineData(0, 0, 0, 0, TeamName.Red, TeamName.Red)]   // level: the given default
    [InlineData(1, 0, 0, 2, TeamName.Red, TeamName.Blue)]  // red: a player more (2), blue: two kills more (-1): red is ahead
    [InlineData(0, 1, 0, 0, TeamName.Blue, TeamName.Red)]  // blue is ahead by a player
    public void AutoAssignedPlayersJoinTheWeakerTeam(int redPlayers, int bluePlayers, int redKills, int blueKills, TeamName fallback, TeamName expected)
    {
        using var rig = new MatchRig();
        var manager = rig.AddManager<GameManager>();
        for (int i = 0; i < redPlayers; i++) rig.AddPlayer(10 + i, "red");
        for (int i = 0; i < bluePlayers; i++) rig.AddPlayer(20 + i, "blue");
        // Each remote player's team is copied from its spawned Player into its network properties,
        // so the room roster carries the team too.
        rig.Net.Others.ForEach(p => p.CustomProperties["teamName"] = rig.Game.getPlayerWithActorID(p.ActorId).teamName);
        rig.Net.Room.CustomProperties["redKills"] = redKills;
        rig.Net.Room.CustomProperties["blueKills"] = blueKills;

        Assert.Equal(expected, manager.GetWeakerTeam(fallback));
    }

    [Fact]
    public void ResultsRankByEarnedXpAndTheWinningTeamEarnsDouble()
    {
        using var rig = new MatchRig();
        var manager = rig.AddManager<GameManager>();
        MatchRig.Add<BotManager>("Bots");
        var me = rig.AddPlayer(1, "red", isClient: true);
        me.xpEarned = 30;
        rig.AddPlayer(2, "blue", props: new NetworkProperties { { "xpEarned", "30" } });
        rig.AddPlayer(3, "blue", props: new NetworkProperties { { "xpEarned", "50" } });
        // The bot's 99 would lead the list if bots were ranked; its absence from the rows shows
        // they are left out.
        rig.AddPlayer(4, "red", isBot: true).xpEarned = 99;
        rig.Game.winningTeam = "red";
        Game.xpCoef = 1.5f;

        manager.sortThePlayerList();

        var rows = manager.sortedPlayerListResults;
        // The order follows the raw xpEarned (50, 30, 30), not the final figures: player 1 ends on
        // 90 yet ranks below player 3's 75. Red's 30 doubled is 60, times 1.5 is 90; blue's 50 and
        // 30 become 75 and 45.
        Assert.Equal(new object[] { 3, 1, 2 }, rows.Select(r => r["playerId"]).ToArray()); // ties: lower actor first; no bot row
        Assert.Equal(new object[] { 1, 2, 3 }, rows.Select(r => r["rank"]).ToArray());
        Assert.Equal(new object[] { "+75", "+90", "+45" }, rows.Select(r => r["xpEarned"]).ToArray()); // red 30 doubled, all times 1.5
    }
}
