/*
 * Walks a guest through the garage using page commands. It creates a room and waits for the garage
 * state. It then checks that a tank locked behind level 5 refuses GO, that buying an upgrade takes
 * its price and selling it refunds it, and that GO on the first tank opens the Arena with the team
 * menu. Text values in the garage state come back still in JSON quotes, hence the escaped quotes
 * in the asserts.
 */
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;
using Zalritor.Tests.Harness;

namespace Zalritor.Tests.Match;

using Game = global::Zalritor.Game;

/// <summary>The garage through its page commands, from the start's lobby.</summary>
[Collection("Engine")]
public class GarageTests
{
    [Fact]
    public void LockedTanksShowTheirLockUpgradesTradeBucksAndGoEntersTheMap()
    {
        using var game = GameHarness.Guest();
        game.Command("create-room", new { mapIndex = 0 });
        Frames.Until(() => game.State("garage.phase") != null, "the garage");
        // The starting credits are the baseline: the buy must lower them by exactly
        // costForUpgrade(0), and the sale must bring them back to this value.
        int bucks = int.Parse(game.State("garage.credits"));

        // The second tank needs level 5: choosing it shows its lock and GO does nothing.
        game.Command("select-tank", new { index = 1 });
        Frames.Until(() => game.State("garage.selectedTank") == "1", "the second tank");
        Assert.Equal("true", game.State("garage.locked"));
        Assert.Equal("\"Locked Until Level 5\"", game.State("garage.lockMessage"));
        game.Command("garage-go");
        // After 30 frames the scene is still Garage, which is how a refused GO shows.
        Engine.Step(30);
        Assert.Equal("Garage", SceneManager.GetActiveScene().name);

        game.Command("select-tank", new { index = 0 });
        Frames.Until(() => game.State("garage.locked") == "false", "the first tank");
        Assert.Equal("\"\"", game.State("garage.lockMessage"));
        game.Command("buy-upgrade", new { index = 2 });
        Frames.Until(() => game.State("garage.credits") == (bucks - Game.costForUpgrade(0)).ToString(), "the upgrade's price taken");
        Assert.Contains("{\"index\":2,\"level\":1,", game.State("garage.upgrades"));
        game.Command("sell-upgrade", new { index = 2 });
        Frames.Until(() => game.State("garage.credits") == bucks.ToString(), "the sale refunded");
        Assert.Contains("{\"index\":2,\"level\":0,", game.State("garage.upgrades"));

        game.Command("garage-go");
        Frames.Until(() => SceneManager.GetActiveScene().name == "Arena" && CanvasGame.s.chooseTeamPanel.activeSelf, "the arena's room and team menu");
        Assert.Equal(1, Game.chosenCarNum);
    }
}
