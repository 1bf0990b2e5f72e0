using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using Zalritor.Net;
using Zalritor.QA;
using Zalritor.Tests.Harness;
using Zalritor.Tests.Match;

namespace Zalritor.Tests.QA;

using Game = global::Zalritor.Game;

[Collection("Engine")]
public class CheatJobTests
{
    /// <summary>
    /// Every registered cheat, by name, in a running CTF match started from the start (the ones
    /// that leave the match last). Each answers a status object (success, or the editor's ok, or
    /// the ping state's inRoom); only the garage cheats refuse, outside the garage, and
    /// joinListedRoom, whose only listed room is this one. The cheats
    /// whose effect is the point are checked as they run.
    /// </summary>
    [Fact]
    public void EveryCheatRunsInARunningMatch()
    {
        using var game = GameHarness.Host();
        Frames.Until(() => Game.s.gameState == GameState.Battle, "the red client in battle");
        var me = Game.s.client.curEntity;
        float health = me.health;
        int bots = 0;
        var effects = new Dictionary<string, Action<JObject>>
        {
            ["hurtClient"] = r => Assert.Equal(health - 25, me.health),
            ["killClient"] = r => Assert.False(me.isAlive),
            ["forceEndRound"] = r => Assert.Equal(GameState.Results, Game.s.gameState),
            ["spawnBotTeamMatch"] = r => Assert.Equal(bots + 4, (int)r["botsSpawned"]),
            ["startAgentMatch"] = r => Assert.Equal("ready", (string)r["phase"]),
            ["beginAgentMatch"] = r => Assert.Equal(("running", "Battle"), ((string)r["phase"], (string)r["gameState"])),
            ["stopAgentMatch"] = r => Assert.Empty(BotManager.s.bots),
            ["pingPeer"] = r => Assert.True((int)r["seq"] > 0),
            ["sendChat"] = r => Assert.Contains("qa-probe-chat", mgChat.s.messages.Last()),
            ["openPauseMenu"] = r => Assert.True(PauseMenuPanel.s.panel.activeSelf),
            ["leaveRoomNow"] = r => Frames.Until(() => !NetworkSession.InRoom, "leaving the room"),
        };
        string[] leaving = { "leaveRoomNow", "switchTeam", "returnToLobby", "loadChosenMap", "createRoom", "quitGame" };
        Frames.Until(() => NetworkSession.GetRoomList().Any(r => r.Name == NetworkSession.Room.Name), "this room in the room list");
        var known = CheatRegistry.KnownCheats();
        var results = new Dictionary<string, JObject>();
        foreach (var id in known.Where(id => id == "hurtClient").Concat(known.Except(leaving).Where(id => id != "hurtClient")).Concat(leaving))
        {
            bots = BotManager.s != null ? BotManager.s.bots.Count : 0;
            var result = results[id] = JObject.FromObject(CheatRegistry.Invoke(id));
            if (effects.TryGetValue(id, out var effect)) effect(result);
        }

        Assert.Equal(48, results.Count);
        var refused = results.Where(r => !(bool)(r.Value["success"] ?? r.Value["ok"] ?? r.Value["inRoom"])).ToDictionary(r => r.Key, r => (string)r.Value["reason"]);
        Assert.Equal(new[] { "cycleGarageNext", "cycleGaragePrevious", "getGarageSelection", "joinListedRoom" }, refused.Keys.OrderBy(k => k));
        Assert.Equal(new[] { "not-in-garage", "no-eligible-room" }, refused.Values.Distinct()); // the only listed room is this game's own
    }
}
