using System.Diagnostics;
using System.Threading;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Zalritor.Net;

namespace Zalritor.Tests.Match;

/// <summary>
/// The speed monitor samples every half second of game time but measures on the wall clock, so
/// the watched car is moved by wall-clock time at a steady speed.
/// </summary>
[Collection("Engine")]
public class HackOffThresholdTests
{
    [Theory]
    [InlineData(400, true)]
    [InlineData(200, false)]
    public void SpeedingIsReportedAtTheTwentiethSampleOnlyAboveTheLimit(float speed, bool reported)
    {
        using var rig = new MatchRig();
        rig.AddPlayer(1, "red", isClient: true);
        var other = rig.AddPlayer(2, "blue", props: new NetworkProperties { { "login", "racer" }, { "upgrades", "0,0,0,0,0,0,0" } });
        string reportUrl = phpLogin.URL_reportPlayer;
        phpLogin.URL_reportPlayer = "http://127.0.0.1:9/reportPlayer.php"; // the reply is not awaited
        try
        {
            var monitor = other.gameObject.AddComponent<HackOff>();
            var clock = Stopwatch.StartNew();
            Engine.Step(1, 0.25f); // Start: the first sample comes half a second later
            for (int sample = 1; sample <= 20; sample++)
            {
                Assert.False(monitor.reported, "reported before sample " + sample);
                Thread.Sleep(40);
                other.drivingCar.tf.position = new Vector3(speed * (float)clock.Elapsed.TotalSeconds, 5, 0);
                Engine.Step(2, 0.25f);
            }
            Assert.Equal(reported, monitor.reported);
            Assert.Equal(reported, other.reported);
        }
        finally { phpLogin.URL_reportPlayer = reportUrl; }
    }
}
