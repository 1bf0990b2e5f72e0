using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Zalritor.Net;
using Zalritor.Tests.Harness;
using Zalritor.Tests.Lobby;

namespace Zalritor.Tests.Match;

using Game = global::Zalritor.Game;

/// <summary>
/// Anti-cheat from the start, in a race with another client: the other car speeding is reported
/// to reportPlayer.php; a remote analysis goes both ways (this game analyzes the other player and
/// logs the answer to analyzePlayer.php; the other client's request is answered with this car's
/// stats); then this client's speed hack is reported, which bans it, and the game goes to Banned.
/// </summary>
[Collection("Engine")]
public class AntiCheatJobTests
{
    [Fact]
    public void SpeedingReportAnalysisAndSpeedHackBan()
    {
        using var game = GameHarness.Host(2);
        using var other = OtherClient.Join(game, "speeder");
        other.Spawn("red");
        Frames.Until(() => other.Player != null, "the speeder in the game");
        var server = new StringWriter();
        var console = Console.Out;
        Console.SetOut(TextWriter.Synchronized(server));
        try
        {
            var monitor = other.Player.GetComponent<HackOff>();
            var clock = Stopwatch.StartNew();
            Frames.Until(() =>
            {
                other.Player.drivingCar.tf.position = new Vector3(400 * (float)clock.Elapsed.TotalSeconds, 5, 0);
                return monitor.reported;
            }, "the speeding report");
            Frames.Until(() => server.ToString().Contains("report Speeding: speeder by " + phpLogin.formLogin), "the report at the server");
        }
        finally { Console.SetOut(console); }
        Assert.True(other.Player.reported);

        Frames.Until(() => // dropped while the report is still in flight
        {
            other.Player.GetComponent<HackOff>().analyze();
            return other.LastRpc("RPCanalyzePlayer") != null;
        }, "the analysis request at the other client");
        int analyzer = (int)other.LastRpc("RPCanalyzePlayer")[0]["ID"];
        Assert.Equal(NetworkSession.LocalPlayer.ActorId, analyzer);
        other.RpcTo(analyzer, other.ViewId, "RPCreceiveAnalysis", "== speeder's car ==", "speeder");
        Frames.Until(() => CanvasGame.s.tInformBottom.text == "Analysis Logged!  Thank You!", "the analysis logged");

        other.RpcTo(analyzer, Game.s.client.networkId, "RPCanalyzePlayer", new { ID = other.ActorId });
        Frames.Until(() => other.LastRpc("RPCreceiveAnalysis") != null, "this car's analysis at the other client");
        var analysis = other.LastRpc("RPCreceiveAnalysis");
        Assert.Equal(phpLogin.formLogin, (string)analysis[1]);
        Assert.StartsWith("============ " + Game.s.client.nickname, (string)analysis[0]);
        Assert.Contains("==== GUN ====", (string)analysis[0]);

        Game.s.client.GetComponent<HackOffSpeed>().OnSpeedHackDetected();
        Frames.Until(() => SceneManager.GetActiveScene().name == "Banned", "the Banned scene");
        Assert.Equal("banned", Php.Post("playerLogin.php", ("requestNickname", "1")));
    }
}
