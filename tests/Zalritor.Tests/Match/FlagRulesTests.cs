/*
 * Tests flag grab, drop and capture handling in GameManager through MatchRig with FakeNet. The
 * local client is master and plays red, and the other player plays blue. Each test builds a fresh
 * Ctf and seeds the room's flag owner property, then runs an RPC or a capture call and checks the
 * flag's attachment, team counts and the recorded owner.
 */
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Zalritor.Tests.Match;

using Game = global::Zalritor.Game;

/// <summary>
/// Flag grab, drop and capture as this client (the room's master) sees them: the local client
/// plays red, the other player blue.
/// </summary>
[Collection("Engine")]
public class FlagRulesTests
{
    /// <summary>
    /// Ctf builds the manager, both flags and the two players, and puts the game into Battle.
    /// </summary>
    sealed class Ctf
    {
        public readonly MatchRig Rig = new MatchRig();
        public readonly GameManager Manager;
        public readonly Player Me, Other;
        public readonly Flag Red, Blue;

        public Ctf()
        {
            Manager = Rig.AddManager<GameManager>();
            var flags = MatchRig.Add<FlagManager>("Flags");
            Red = flags.flagRed = MatchRig.Add<Flag>("FlagRed");
            Blue = flags.flagBlue = MatchRig.Add<Flag>("FlagBlue");
            // Only the blue flag's team text is set.
            Blue.teamNameTxt = "blue";
            Me = Rig.AddPlayer(1, "red", isClient: true);
            Other = Rig.AddPlayer(2, "blue");
            Rig.Game.gameState = GameState.Battle;
        }

        /// <summary>
        /// RoomOwner returns the room property that records a flag's carrier; the master uses it to
        /// accept or refuse grabs, drops and captures.
        /// </summary>
        public object RoomOwner(string team) => Rig.Net.Room.CustomProperties["flagOwner_" + team];
    }

    [Theory]
    [InlineData("", GameState.Battle, true)]
    [InlineData("3001", GameState.Battle, false)] // the room records another carrier
    [InlineData("", GameState.Results, false)]
    public void AnotherPlayersGrabNeedsBattleAndAFlagTheRoomLeftFree(string roomOwner, GameState state, bool grabbed)
    {
        var ctf = new Ctf();
        using var rig = ctf.Rig;
        rig.Net.Room.CustomProperties["flagOwner_red"] = roomOwner;
        rig.Game.gameState = state;

        // The other player grabs the red flag by RPC; the 5 passed here is a timestamp.
        MatchRig.Rpc(ctf.Other.netPlayer, "RPCgrabFlag", 5, ctf.Other.networkId, "red");

        Assert.Equal(grabbed, ctf.Red.ownerPentity == ctf.Other.curEntity);
        // On an accepted grab, the master records 2001 as the carrier; on a refused grab, the
        // recorded owner stays as it was.
        Assert.Equal(grabbed ? "2001" : roomOwner, ctf.RoomOwner("red"));
    }

    [Fact]
    public void OnlyTheCarriersDropIsObeyed()
    {
        var ctf = new Ctf();
        using var rig = ctf.Rig;
        ctf.Red.attachTo(ctf.Other.curEntity, "test");
        rig.Net.Room.CustomProperties["flagOwner_red"] = "2001"; // as the master recorded the grab

        // A drop sent with an id other than the carrier's leaves the flag attached.
        MatchRig.Rpc(ctf.Other.netPlayer, "RPCdropFlag", ctf.Me.networkId, "red");
        Assert.True(ctf.Red.isAttachedToPentity);

        MatchRig.Rpc(ctf.Other.netPlayer, "RPCdropFlag", ctf.Other.networkId, "red");
        Assert.False(ctf.Red.isAttachedToPentity);
        Assert.Equal("", ctf.RoomOwner("red"));
    }

    [Theory]
    [InlineData("2001", 1)]
    [InlineData("3001", 0)] // the master's room record names someone else
    [InlineData("", 0)]
    public void MasterCountsAnotherPlayersCaptureOnlyFromTheRecordedCarrier(string roomOwner, int blueFlags)
    {
        var ctf = new Ctf();
        using var rig = ctf.Rig;
        ctf.Red.attachTo(ctf.Other.curEntity, "test");
        rig.Net.Room.CustomProperties["flagOwner_red"] = roomOwner;

        MatchRig.Rpc(ctf.Other.netPlayer, "RPCflagWon", ctf.Other.networkId, "p2 captured the flag!");

        // A capture counts only when the room names this player as the carrier; the flag then
        // returns to its base and the recorded owner is cleared.
        Assert.Equal(blueFlags, rig.Game.teamBlueFlags);
        Assert.Equal(blueFlags == 1, ctf.Red.attachedToBase);
        Assert.Equal(blueFlags == 1 ? "" : roomOwner, ctf.RoomOwner("red"));
    }

    [Fact]
    public void ClientCaptureTellsTheRoomEarnsXpAndIsNotCountedTwiceWithinFiveSeconds()
    {
        var ctf = new Ctf();
        using var rig = ctf.Rig;
        ctf.Manager.enabled = false; // its Start would connect to a room
        // Twenty frames run while the manager is off, so game time has moved on before the two
        // captures below, which fall in the same five-second span.
        Engine.Step(20, 1f / 3f);
        ctf.Manager.enabled = true;
        ctf.Blue.attachTo(ctf.Me.curEntity, "test");
        rig.Game.distBetweenBases = 1000;

        ctf.Manager.ClientWonFlag();
        ctf.Manager.ClientWonFlag();

        Assert.Equal(1, rig.Game.teamRedFlags);
        Assert.Equal(1, ctf.Me.flagsWon);
        Assert.True(ctf.Blue.attachedToBase);
        // The capture is announced to the other players only once, even though ClientWonFlag was
        // called twice.
        Assert.Single(rig.Net.Rpcs, r => r.Method == "RPCflagWon" && r.Target == Zalritor.Net.RpcTarget.Others);
        Assert.Equal(250, ctf.Me.xpEarned); // 250 * (1 enemy + 1) * 0.0005 * 1000 base distance
    }
}
