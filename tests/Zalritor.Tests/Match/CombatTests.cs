using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Zalritor.Net;
using Zalritor.Tests.Harness;

namespace Zalritor.Tests.Match;

using Game = global::Zalritor.Game;

/// <summary>Flags and combat between the hosting game (red) and a peer (blue) over the room server.</summary>
[Collection("Engine")]
public class CombatTests
{
    [Fact]
    public void FlagsAndHitsTravelByRpcWithTheirRoomPropertiesAndXpPopups()
    {
        using var game = GameHarness.Host();
        using var peer = OtherClient.Join(game, "peer1");
        peer.Spawn("blue");
        Frames.Until(() => Game.s.otherPlayers.Count == 1, "the peer's player");
        Player me = Game.s.client, them = Game.s.otherPlayers[0];
        string myId = me.networkId.ToString();

        // The client drives onto the blue flag, then home: grab, capture, XP.
        me.curEntity.tf.position = FlagManager.s.flagBlue.transform.position;
        Frames.Until(() => (string)peer.RoomProps["flagOwner_blue"] == myId, "the grab in the room");
        Assert.Equal(new[] { myId, "blue" }, new[] { (string)peer.LastRpc("RPCgrabFlag")[1], (string)peer.LastRpc("RPCgrabFlag")[2] });
        me.curEntity.tf.position = Base.red.tf.position;
        Frames.Until(() => peer.LastRpc("RPCflagWon") != null && (string)peer.RoomProps["flagOwner_blue"] == "", "the capture");
        Frames.Until(() => game.State("game.teamRedFlags") == "1", "the red flag on the page");
        Assert.StartsWith("Flag +", CanvasGame.s.tXPmsg.text);

        // The peer grabs the red flag and drops it: the master records the carrier, then clears it.
        peer.Rpc("RPCgrabFlag", RpcTarget.All, NetworkSession.ServerTimestamp, peer.ViewId, "red");
        Frames.Until(() => (string)peer.RoomProps["flagOwner_red"] == them.networkId.ToString(), "the peer's grab in the room");
        Assert.Same(them.curEntity, FlagManager.s.flagRed.ownerPentity);
        peer.Rpc("RPCdropFlag", RpcTarget.All, peer.ViewId, "red");
        Frames.Until(() => (string)peer.RoomProps["flagOwner_red"] == "" && !FlagManager.s.flagRed.isAttachedToPentity, "the drop");

        // The peer hits the client: the client, authoritative for itself, tells the room its health.
        peer.Rpc("RPCdoDamage", RpcTarget.All, peer.ViewId, me.networkId, -40f, new { x = 0f, y = 0f, z = 0f }, (int)PlayerEntity.InjuryCause.Projectile);
        Frames.Until(() => peer.LastRpc("RPCnewHealth") != null, "the client's new health");
        Assert.Equal(60f, (float)peer.LastRpc("RPCnewHealth")[1]);
        Frames.Until(() => game.State("game.health") == "60", "the health on the page");

        // The client's shell bursts on the peer's tank; the peer, as the victim, announces its death.
        me.curEntity.tf.position = them.curEntity.tf.position + new Vector3(0, 0, -30);
        me.curEntity.gun.showFire(them.curEntity.tf.position, null);
        Frames.Until(() => peer.LastRpc("RPCdoDamage") != null, "the client's hit");
        Assert.Equal(them.networkId, (int)peer.LastRpc("RPCdoDamage")[1]);
        Assert.True((float)peer.LastRpc("RPCdoDamage")[2] < 0);
        peer.Rpc("RPCnewHealth", RpcTarget.All, peer.ViewId, 0f);
        peer.Rpc("RPCnewKill", RpcTarget.All, me.networkId, peer.ViewId);
        Frames.Until(() => game.State("game.myKills") == "1", "the kill");
        Assert.Equal("1", game.State("game.teamRedScore"));
        Assert.Matches(@"^\+\d+xp$", CanvasGame.s.tXPmsg.text);
        Engine.Step(4 * 60);
        Assert.Equal("", CanvasGame.s.tXPmsg.text);
    }
}
