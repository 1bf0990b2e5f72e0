using Xunit;
using Zalritor.Net;

namespace Zalritor.Tests.Match;

using Game = global::Zalritor.Game;

[Collection("Engine")]
public class RaceRulesTests
{
    [Theory]
    [InlineData(1, Game.kPhaseRace, 4)]    // 4 racers: totalRacers - rank + 1
    [InlineData(6, Game.kPhaseRace, 0)]    // behind the last racer: clamped to 0
    [InlineData(0, Game.kPhaseRace, 0)]    // no place
    [InlineData(1, Game.kPhaseKillAll, 0)] // kill-all earns no rank points
    public void RankPoints(int rank, int phase, int points)
    {
        using var rig = new MatchRig();
        var race = rig.AddManager<GameManagerRace>();
        rig.AddPlayer(1, "red", isClient: true);
        for (int actor = 2; actor <= 4; actor++) rig.AddPlayer(actor, "red");
        Game.chosenPhase = phase;

        Assert.Equal(points, race.getMyRankPointsEarned(rank));
    }

    [Fact]
    public void SinglePlayerFinishPutsTheRankInTheResults()
    {
        using var rig = new MatchRig();
        Game.isSinglePlayer = true;
        var race = rig.AddManager<GameManagerRace>();
        var me = rig.AddPlayer(1, "red", isClient: true);
        var car = me.gameObject.AddComponent<NetCar>();
        MatchRig.Call(race, "createCarInfoFor", me.drivingCar); // as startGame does
        rig.Game.elapsedTime = 42.5;

        car.rankWon(); // the finish line

        Assert.Same(race, GameManager.s);
        var row = Assert.Single(race.sortedPlayerListResults);
        Assert.Equal("42.5", row["rankWonElapsedTime"]);
        Assert.Equal(1, UnityEngine.Object.FindObjectOfType<CarInfo>().rankWon);
    }

    [Fact]
    public void NetworkFinishesOrderTheResultsAndTheClientBanksItsRankPoints()
    {
        using var rig = new MatchRig();
        var race = rig.AddManager<GameManagerRace>();
        var me = rig.AddPlayer(1, "red", isClient: true);
        var other = rig.AddPlayer(2, "red", props: new NetworkProperties { { "rankWon", "1" }, { "rankWonElapsedTime", "61.5" } });
        phpLogin.curXP = 100;

        MatchRig.Rpc(other.netPlayer, "RPCrankWonInform", other.networkId, 1, 61.5);
        MatchRig.Rpc(me.netPlayer, "RPCrankWonInform", me.networkId, 2, 70.0);

        Assert.Equal(new object[] { "p2", "p1" }, race.sortedPlayerListResults.Select(r => r["name"]).ToArray());
        Assert.Equal(new object[] { "61.5", "70" }, race.sortedPlayerListResults.Select(r => r["rankWonElapsedTime"]).ToArray());
        Assert.Equal(101, phpLogin.curXP); // 2nd of 2 racers: 1 rank point
    }
}
