using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Zalritor.Net;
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
    /// <summary>The other client's side of an analysis: what it was asked, what it got back.</summary>
    public class AnalysisPeer : MonoBehaviour
    {
        public NetworkPlayer AskedBy;
        public string Received;

        [NetworkRpc] void RPCanalyzePlayer(NetworkPlayer analyzer) => AskedBy = analyzer;
        [NetworkRpc] void RPCreceiveAnalysis(string analysis, string login) => Received = login + "|" + analysis;
    }

    [Fact]
    public void SpeedingReportAnalysisAndSpeedHackBan()
    {
        using var game = SoccarJobTests.HostMatch(2);
        game.Paced(() => Game.s.hasClient, "the client's car");
        using var other = game.JoinAsOtherClient(SoccarJobTests.SpawnProps("red", "speeder"), go => go.AddComponent<AnalysisPeer>());
        var server = new StringWriter();
        var console = Console.Out;
        Console.SetOut(TextWriter.Synchronized(server));
        try
        {
            var monitor = other.Player.GetComponent<HackOff>();
            var clock = Stopwatch.StartNew();
            game.Paced(() =>
            {
                other.Player.drivingCar.tf.position = new Vector3(400 * (float)clock.Elapsed.TotalSeconds, 5, 0);
                return monitor.reported;
            }, "the speeding report");
            game.Paced(() => server.ToString().Contains("report Speeding: speeder by " + phpLogin.formLogin), "the report at the server");
        }
        finally { Console.SetOut(console); }
        Assert.True(other.Player.reported);

        var peerSide = other.View.GetComponent<AnalysisPeer>();
        game.Paced(() => // dropped while the report is still in flight
        {
            other.Player.GetComponent<HackOff>().analyze();
            return peerSide.AskedBy != null;
        }, "the analysis request at the other client");
        Assert.Equal(NetworkSession.LocalPlayer.ActorId, peerSide.AskedBy.ActorId);
        other.Net.SendRpcToPlayer(other.View, "RPCreceiveAnalysis", peerSide.AskedBy, new object[] { "== speeder's car ==", "speeder" });
        game.Paced(() => CanvasGame.s.tInformBottom.text == "Analysis Logged!  Thank You!", "the analysis logged");

        var myCopy = UnityEngine.Object.FindObjectsOfType<AnalysisPeer>().Single(p => p.GetComponent<NetworkView>().ViewId == Game.s.client.networkId);
        other.Net.SendRpcToPlayer(myCopy.GetComponent<NetworkView>(), "RPCanalyzePlayer", NetworkSession.LocalPlayer, new object[] { other.Net.LocalPlayer });
        game.Paced(() => myCopy.Received != null, "this car's analysis at the other client");
        Assert.StartsWith(phpLogin.formLogin + "|============ " + Game.s.client.nickname, myCopy.Received);
        Assert.Contains("==== GUN ====", myCopy.Received);

        Game.s.client.GetComponent<HackOffSpeed>().OnSpeedHackDetected();
        game.Paced(() => SceneManager.GetActiveScene().name == "Banned", "the Banned scene");
        Assert.Equal("banned", Php.Post("playerLogin.php", ("requestNickname", "1")));
    }
}
