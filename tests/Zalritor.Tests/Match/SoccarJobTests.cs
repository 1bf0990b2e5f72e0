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
    /// <summary>A guest who created a room on map <paramref name="mapIndex"/> and pressed GO in the garage.</summary>
    internal static GameHarness HostMatch(int mapIndex)
    {
        var game = GameHarness.SignedOut();
        game.Command("play-as-guest");
        game.Paced(() => game.State("auth.logged") == "true", "guest login");
        game.Command("create-room", new { mapIndex });
        game.Paced(() => SceneManager.GetActiveScene().name == "Garage", "the garage");
        game.Command("garage-go");
        game.Paced(() => NetworkSession.InRoom && SceneManager.GetActiveScene().name != "Garage", "the hosted room");
        return game;
    }

    /// <summary>The player properties a game publishes as it spawns (GameManager.startClient).</summary>
    internal static NetworkProperties SpawnProps(string team, string login) => new NetworkProperties
    {
        { "teamName", team }, { "xpEarned", "0" }, { "killsWon", "0" }, { "deathsDone", "0" }, { "goalsWon", "0" },
        { "flagsWon", "0" }, { "xp", "0" }, { "login", login }, { "nickname", login }, { "upgrades", "0.0.0.0.0.0.0." },
        { "drivingCarID", "0" }, { "chosenCarNum", "1" }, { "isBot", "0" },
    };

    [Fact]
    public void GoalsGoToTheTouchersTeamThenTheNextRoundIsCountedIn()
    {
        using var game = HostMatch(1);
        game.Command("choose-team", new { team = "red" });
        game.Paced(() => Game.s.hasClient && Game.s.gameState == GameState.Battle, "the red client in battle");
        using var blue = game.JoinAsOtherClient(SpawnProps("blue", "bluebot"));
        var ball = SoccarBall.s;

        ball.reportClientTouch(); // the client's car bumps the ball...
        ball.tf.position = new Vector3(0, 3, ball.goalZ + 1); // ...into blue's goal
        game.Paced(() => Game.s.teamRedGoals == 1, "red's goal");
        game.Paced(() => game.State("game.teamRedScore") == "1" && (int?)blue.Net.CurrentRoom.CustomProperties["redGoals"] == 1, "the goal on the page and in the room");
        Assert.Equal(1, Game.s.client.goalsWon);

        game.Paced(() => !ball.inGoalMode, "the ball back on its spot");
        Assert.Equal(GameState.Battle, Game.s.gameState); // with another player in, the first goal round resets without a countdown
        var pos = new Vector3(0, 3, -ball.goalZ - 1);
        blue.Rpc("RPCTouchBall", RpcTarget.Others, blue.Player.networkId, Vector3.back * 30, Vector3.zero, pos);
        game.Paced(() => ball.lastTouchedBy == blue.Player, "blue's touch");
        blue.Rpc("RPCGoalWon", RpcTarget.Others, blue.Player.networkId, pos); // blue's game saw the ball in red's goal
        game.Paced(() => Game.s.teamBlueGoals == 1, "blue's goal");
        Assert.Equal((1, 1, 1), (Game.s.teamRedGoals, blue.Player.goalsWon, Game.s.client.goalsWon));

        game.Paced(() => CanvasGame.s.tInfoCenter.text == "3", "the next-round countdown");
        Assert.True(Game.s.client.drivingCar.isFrozen);
        game.Paced(() => !GameManager.s.countingToNextRound, "the countdown's end");
        Assert.Equal((GameState.Battle, ""), (Game.s.gameState, CanvasGame.s.tInfoCenter.text));
    }
}
