using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Zalritor.Tests.Match;

/// <summary>Soccar goals as this client (blue) sees them, with another player on red.</summary>
[Collection("Engine")]
public class SoccarAttributionTests
{
    static SoccarBall Ball()
    {
        var ball = MatchRig.Add<SoccarBall>("Ball");
        ball.explodePrefabs = new[] { Engine.BuildPrefab(() => new GameObject("Explosion")) };
        return ball;
    }

    [Theory]
    [InlineData("me", TeamName.Red, 0, 1, "RPCGoalWon")]     // the client scores for blue
    [InlineData("me", TeamName.Blue, 1, 0, "RPCGoalLose")]   // own goal: red is credited
    [InlineData("me,other", TeamName.Blue, 0, 0, null)]      // red's last toucher is remote: its own client credits it
    public void GoalGoesToTheLastToucherOfTheOtherTeam(string touches, TeamName goal, int redGoals, int blueGoals, string rpc)
    {
        using var rig = new MatchRig();
        rig.AddManager<GameManager>();
        MatchRig.Add<BotManager>("Bots");
        var me = rig.AddPlayer(1, "blue", isClient: true);
        var other = rig.AddPlayer(2, "red");
        var ball = Ball();
        rig.Game.gameState = GameState.Battle;
        foreach (var who in touches.Split(',')) ball.assignToucher(who == "me" ? me : other);

        ball.hitGoal(goal);

        Assert.Equal((redGoals, blueGoals), (rig.Game.teamRedGoals, rig.Game.teamBlueGoals));
        Assert.Equal(rpc, rig.Net.Rpcs.Select(r => r.Method).SingleOrDefault());
        Assert.True(ball.inGoalMode);
    }

    [Fact]
    public void TheRoomsToucherIsAdopted()
    {
        using var rig = new MatchRig();
        rig.Net.Local.IsMasterClient = false;
        rig.AddPlayer(1, "blue", isClient: true);
        var other = rig.AddPlayer(2, "red");
        var ball = Ball();
        rig.Game.gameState = GameState.Battle;
        rig.Net.Room.CustomProperties["SoccarBallToucher"] = other.networkId;

        Engine.Step(12, 1f / 50f); // the room's toucher is read every 10th fixed step

        Assert.Same(other, ball.lastTouchedBy);
    }
}
