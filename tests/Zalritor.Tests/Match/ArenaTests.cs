using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;
using Zalritor.Net;
using Zalritor.QA;
using Zalritor.Tests.Harness;

namespace Zalritor.Tests.Match;

using Game = global::Zalritor.Game;

/// <summary>Capture the flag from the start: the game hosting a peer, and the game joining a peer's room.</summary>
[Collection("Engine")]
public class ArenaTests
{
    static readonly object Here = new { x = 0f, y = 0f, z = 0f };

    [Fact]
    public void HostedRoundEndsWithResultsThenTheNextBeginsAndIdlePlayersAreKicked()
    {
        using var game = GameHarness.Host(roundSeconds: 20);
        using var peer = OtherClient.Join(game, "peer1");
        peer.Spawn("blue");
        Frames.Until(() => Game.s.otherPlayers.Any(p => p.nickname == "peer1"), "the peer's player in the game");
        Assert.Equal("blue", Game.s.otherPlayers.Single().teamName);
        Assert.Equal("red", (string)NetworkSession.LocalPlayer.CustomProperties["teamName"]);
        Assert.Contains(Game.s.client.networkId, peer.Views);
        Frames.Until(() => (double?)peer.RoomProps["curTimeLeft"] < 19.5, "the master's clock");

        // Blue kills the client and has earned 25 xp when the round ends: blue wins, its xp doubled.
        peer.SetProps(new { xpEarned = "25" });
        peer.Rpc("RPCdoDamage", RpcTarget.All, peer.ViewId, Game.s.client.networkId, -100f, Here, (int)PlayerEntity.InjuryCause.Projectile);
        Frames.Until(() => game.State("game.teamBlueScore") == "1", "blue's kill");
        Frames.Until(() => game.State("game.phase") == "\"results\"", "the results", 0.25f);
        Assert.Equal("\"BLUE WINS\"", game.State("results.headline"));
        var rows = JArray.Parse(game.State("results.rows"));
        Assert.Equal(new[] { "peer1", "+50", "blue" }, new[] { (string)rows[0]["name"], (string)rows[0]["xpEarned"], (string)rows[0]["teamName"] });
        Assert.True((bool)rows[1]["isClient"]);
        Frames.Until(() => game.State("game.phase") == "\"game\"" && int.Parse(game.State("game.timeLeft")) > 15, "the next round", 0.25f);
        Assert.Equal("0", game.State("game.teamBlueScore"));

        // The client keeps driving while the peer idles: the master kicks the peer at 190 s.
        Frames.Until(() => { Game.s.client.timeOfLastActivity = Time.time; return peer.LastRpc("RPCkickPlayer") != null; }, "the idle peer's kick", 0.25f);
        Assert.Equal(peer.ViewId, (int)peer.LastRpc("RPCkickPlayer")[0]);
        // Then the client idles too: it is warned and logged out of the room.
        var warned = false;
        Frames.Until(() => { warned |= CanvasGame.s != null && CanvasGame.s.tInformBottom.text.StartsWith("[INACTIVE] You will be logged out in:");
                     return SceneManager.GetActiveScene().name == "Lobby"; }, "the idle client's logout", 0.25f);
        Assert.True(warned);
    }

    [Fact]
    public void AJoinerRefusesARoomThatChangedTakesTheWeakerTeamSwitchesAndLeaves()
    {
        using var game = GameHarness.Guest();
        using var host = OtherClient.Host(game, "host1");
        host.Spawn("blue");
        Frames.Until(() => game.State("lobby.rooms")?.Contains("\"Arena\"") == true, "the host's room listed");
        var roomId = (string)JArray.Parse(game.State("lobby.rooms"))[0]["id"];

        // The room changes its net version while the joiner is in the garage: the joiner refuses it.
        game.Command("join-room", new { id = roomId, map = "Arena" });
        Frames.Until(() => SceneManager.GetActiveScene().name == "Garage", "the garage");
        host.SetRoomProps(new { netVersion = GameData.s.getMapInfo("Arena").GetNetVersion(false) + 1 });
        game.Command("garage-go");
        Frames.Until(() => phpLogin.disconnectCause.StartsWith("Room content mismatch"), "the refusal");
        Frames.Until(() => SceneManager.GetActiveScene().name == "Lobby", "the lobby");

        // Back as it was, the room is joined: blue has a player, so the joiner is put on red.
        host.SetRoomProps(new { netVersion = GameData.s.getMapInfo("Arena").GetNetVersion(false) });
        game.Command("join-room", new { id = roomId, map = "Arena" });
        Frames.Until(() => SceneManager.GetActiveScene().name == "Garage", "the garage");
        game.Command("garage-go");
        Frames.Until(() => Game.s != null && Game.s.hasClient, "the joiner's spawn");
        Assert.Equal("red", Game.s.client.teamName);
        Assert.Equal("host1", Game.s.otherPlayers.Single().nickname);

        // With the host now on red, switching team brings the joiner back on blue.
        int firstView = Game.s.client.networkId;
        host.SetProps(new { teamName = "red" });
        CheatRegistry.Invoke("switchTeam");
        Frames.Until(() => Game.s != null && Game.s.hasClient && Game.s.client.networkId != firstView, "the respawn");
        Frames.Until(() => host.Views.Contains(Game.s.client.networkId), "the respawn at the host");
        Assert.Equal("blue", Game.s.client.teamName);

        CheatRegistry.Invoke("leaveRoomNow");
        Frames.Until(() => SceneManager.GetActiveScene().name == "Lobby" && !NetworkSession.InRoom, "the lobby");
    }
}
