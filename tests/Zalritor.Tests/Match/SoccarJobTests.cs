using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Zalritor.Net;
using Zalritor.Tests.Harness;

namespace Zalritor.Tests.Match;

using Game = global::Zalritor.Game;

/// <summary>
/// Soccar from the start: a guest hosts the Soccar map and plays red, another client joins blue.
/// Each side's touch then goal is credited to the toucher's team, and after the goal pause the
/// next round is counted in (3-2-1) and the battle resumes.
/// </summary>
[Collection("Engine")]
public class SoccarJobTests
{
    [Fact]
    public void GoalsGoToTheTouchersTeamThenTheNextRoundIsCountedIn()
    {
        using var game = GameHarness.Host(1);
        Frames.Until(() => Game.s.gameState == GameState.Battle, "the red client in battle");
        using var blue = OtherClient.Join(game, "bluebot");
        blue.Spawn("blue");
        Frames.Until(() => blue.Player != null, "the blue player in the game");
        var ball = SoccarBall.s;

        ball.reportClientTouch(); // the client's car bumps the ball...
        ball.tf.position = new Vector3(0, 3, ball.goalZ + 1); // ...into blue's goal
        Frames.Until(() => Game.s.teamRedGoals == 1, "red's goal");
        Frames.Until(() => game.State("game.teamRedScore") == "1" && (int?)blue.RoomProps["redGoals"] == 1, "the goal on the page and in the room");
        Assert.Equal(1, Game.s.client.goalsWon);

        Frames.Until(() => !ball.inGoalMode, "the ball back on its spot");
        Assert.Equal(GameState.Battle, Game.s.gameState); // with another player in, the first goal round resets without a countdown
        var pos = new Vector3(0, 3, -ball.goalZ - 1);
        blue.Rpc("RPCTouchBall", RpcTarget.Others, blue.Player.networkId, Vector3.back * 30, Vector3.zero, pos);
        Frames.Until(() => ball.lastTouchedBy == blue.Player, "blue's touch");
        blue.Rpc("RPCGoalWon", RpcTarget.Others, blue.Player.networkId, pos); // blue's game saw the ball in red's goal
        Frames.Until(() => Game.s.teamBlueGoals == 1, "blue's goal");
        Assert.Equal((1, 1, 1), (Game.s.teamRedGoals, blue.Player.goalsWon, Game.s.client.goalsWon));

        Frames.Until(() => CanvasGame.s.tInfoCenter.text == "3", "the next-round countdown");
        Assert.True(Game.s.client.drivingCar.isFrozen);
        Frames.Until(() => !GameManager.s.countingToNextRound, "the countdown's end");
        Assert.Equal((GameState.Battle, ""), (Game.s.gameState, CanvasGame.s.tInfoCenter.text));
    }
}
