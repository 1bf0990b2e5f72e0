using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;
using Zalritor.Core.Keys;
using Zalritor.Net;
using Zalritor.Tests.Harness;

namespace Zalritor.Tests.Match;

using Game = global::Zalritor.Game;

[Collection("Engine")]
public class RaceJobTests
{
    /// <summary>
    /// A guest hosts Race1; another racer joins during the countdown. The flag waver, stoplight
    /// and start follow; the other racer finishes first, the client second by driving a lap
    /// through the finish line, banks its rank points, and the round's results list both in order.
    /// </summary>
    [Fact]
    public void CountdownStartFinishRanksAndResults()
    {
        using var game = GameHarness.Host(2);
        var race = GameManagerRace.s;
        Frames.Until(() => Game.s.gameState == GameState.Countdown && CanvasGame.s.txtClock.text.Length > 0, "the race countdown");
        Assert.True(Game.s.client.drivingCar.isFrozen);
        using var other = OtherClient.Join(game, "racer2");
        other.Spawn("red");
        Frames.Until(() => other.Player != null, "the other racer in the game");

        Frames.Until(() => race.stoplight.isFlagGirlActive, "the flag waver");
        Frames.Until(() => race.stoplight.isActive, "the stoplight");
        Assert.Equal(GameState.Countdown, Game.s.gameState);
        Frames.Until(() => Game.s.gameState == GameState.Racing, "the start");
        Assert.Equal((false, ""), (Game.s.client.drivingCar.isFrozen, CanvasGame.s.txtClock.text));

        other.Rpc("RPCrankWon", RpcTarget.MasterClient, other.Player.networkId, Game.s.elapsedTime);
        Frames.Until(() => Game.rankCount == 1, "the other racer's finish");
        other.SetProps(new { rankWon = "1", rankWonElapsedTime = "42.5" }); // as its game publishes on RPCrankWonInform
        int xp = phpLogin.curXP, points = race.getMyRankPointsEarned(2);
        var car = Game.s.client.drivingCar;
        var finish = UnityEngine.Object.FindObjectOfType<FinishBox>().transform;
        car.tf.position = finish.position + Vector3.forward * 150; // out on the lap...
        Engine.Step(1);
        car.tf.position = finish.position; // ...and back over the line
        Frames.Until(() => car.rankWon == 2, "the client's finish");
        Assert.True(points > 0);
        Assert.Equal(xp + points, phpLogin.curXP);
        Frames.Until(() => (string)NetworkSession.LocalPlayer.CustomProperties["rankWon"] == "2", "the rank in the client's player properties");

        for (int minute = 0; minute < 9; minute++) // the round's time runs out while the client drives on
        {
            Game.s.client.timeOfLastActivity = Time.time;
            Engine.Step(1, 60f);
        }
        Frames.Until(() => game.State("results.rows")?.Contains("racer2") == true, "the results");
        var names = JArray.Parse(game.State("results.rows")).Select(r => (string)r["name"]).Take(2);
        Assert.Equal(new[] { "racer2", phpLogin.formNickname }, names);
    }

    /// <summary>
    /// The master's side of the start and of a finish: a start time that only becomes known while
    /// the countdown polls goes to the room under the key the other racers read; another racer's
    /// finish (its network id and time) is forwarded with its place under that id, its time kept.
    /// </summary>
    [Fact]
    public void MasterPublishesALateStartTimeAndForwardsAFinishersIdPlaceAndTime()
    {
        using var rig = new MatchRig();
        var race = rig.AddManager<GameManagerRace>();
        race.enabled = false; // its Start would create the room
        var me = rig.AddPlayer(1, "red", isClient: true);
        me.gameObject.AddComponent<CarCam>();
        var other = rig.AddPlayer(2, "red");
        CanvasGame.s.txtClock = new GameObject("Clock").AddComponent<UnityEngine.UI.Text>();

        race.StartCoroutine("startRaceCountdown"); // network time is still 0
        rig.Net.Clock = 5;
        Engine.Step(3, 0.1f);
        Assert.Equal(5.0, rig.Net.Room.CustomProperties["startTimeRaceCountdown"]);

        Game.rankCount = 0;
        MatchRig.Rpc(other.netPlayer, "RPCrankWon", other.networkId, 42.5);
        Assert.Equal(new object[] { other.networkId, 1, 42.5 }, rig.Net.Rpcs.Single(r => r.Method == "RPCrankWonInform").Args);
        Game.rankCount = 0;
    }

    /// <summary>
    /// A single-player win moves the login's records on: races won, the map's phases completed
    /// (up to the chosen phase, with kill-all then preselected) and races done (up to the map's
    /// number). A second place changes nothing; a second win only adds to races won.
    /// </summary>
    [Fact]
    public void SinglePlayerWinsKeepThePerLoginRecords()
    {
        using var rig = new MatchRig();
        Game.isSinglePlayer = true;
        PlayerPrefs.DeleteAll();
        Engine.RegisterScene("Arena", () => { }); // the settings' map 1, raced in
        SceneManager.LoadScene("Arena", LoadSceneMode.Additive);
        Engine.Step(1);
        SceneManager.SetActiveScene(SceneManager.GetSceneByName("Arena"));
        var race = rig.AddManager<GameManagerRace>();
        var me = rig.AddPlayer(1, "red", isClient: true);
        var car = me.gameObject.AddComponent<NetCar>();
        MatchRig.Call(race, "createCarInfoFor", me.drivingCar);
        (int, int, int, int) Records() => (PlayerPrefs.GetInt(PlayerPrefsKeys.PerLoginRacesWon("me")),
            PlayerPrefs.GetInt(PlayerPrefsKeys.PerLoginLevelPhasesCompleted("me", 1)),
            PlayerPrefs.GetInt(PlayerPrefsKeys.PerLoginLevelPrevPhaseSelected("me", 1)),
            PlayerPrefs.GetInt(PlayerPrefsKeys.PerLoginNumberOfRacesDone("me")));

        Game.rankCount = 1;
        car.rankWon(); // 2nd
        Assert.Equal((0, 0, 0, 0), Records());
        Game.rankCount = 0;
        car.rankWon(); // 1st
        Assert.Equal((1, Game.kPhaseRace, Game.kPhaseKillAll, 1), Records());
        Game.rankCount = 0;
        car.rankWon();
        Assert.Equal((2, Game.kPhaseRace, Game.kPhaseKillAll, 1), Records());
    }
}
