using Xunit;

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
}
