/*
 * Seeds two accounts with XP through playerUpdate.php and signs in the one with more XP. It checks
 * that account's stats, then walks the Lobby, Leaders and News tabs. Each tab is reached by a
 * set-tab command and confirmed by waiting on the state that tab fills in.
 */
using Xunit;
using Zalritor.Tests.Harness;

namespace Zalritor.Tests.Lobby
{
    [Collection("Engine")]
    public class LobbyJobTests
    {
        /// <summary>A player with 5000 XP signs in: stats, then the Lobby (room list), Leaders and News tabs.</summary>
        [Fact]
        public void StatsTabsRoomListLeadersAndNews()
        {
            using var game = GameHarness.AtLoginForm();
            Php.Register("vet", "pw", "Veteran");
            Php.Register("rookie", "pw", "Rookie");
            Php.Post("playerUpdate.php", ("formLogin", "vet"), ("xp", "5000"));
            Php.Post("playerUpdate.php", ("formLogin", "rookie"), ("xp", "120"));
            game.Command("login", new { username = "vet", password = "pw" });
            // Waiting for rank "1" as well as the XP makes sure the stats reflect the seeded 5000,
            // which ranks above the other account's 120.
            Frames.Until(() => game.State("player.xp") == "5000" && game.State("player.rank") == "1", "the XP and rank");
            // level floor(sqrt(5000/50))+1 = 11; bucks 100 start + (11*12/2)*5 per level
            Assert.Equal(("5000", "11", "430"), (game.State("player.xp"), game.State("player.level"), game.State("player.motorBucks")));

            // Display id 42 is what the lobby shows as the room's label.
            using var other = OtherClient.Host(game, "bob", "Arena", 42);
            game.Command("set-tab", new { tab = "Lobby" });
            Frames.Until(() => game.State("lobby.rooms")?.Contains("\"label\":\"42\"") == true, "the other player's room listed");
            Assert.Equal("\"Lobby\"", game.State("lobby.tab"));
            // players is 1 because only the hosting client is in that room.
            Assert.Contains("\"map\":\"Arena\",\"players\":1,\"maxPlayers\":8", game.State("lobby.rooms"));

            game.Command("set-tab", new { tab = "Leaders" });
            Frames.Until(() => game.State("lobby.leadersCount") == "2", "the leaders");
            // The pattern fixes the order: the 5000 XP entry must come before the 120 one.
            Assert.Matches("Veteran.*5000.*Rookie.*120", game.State("lobby.leaders"));

            game.Command("set-tab", new { tab = "News" });
            Frames.Until(() => game.State("lobby.news")?.Contains("Players: 2") == true, "the news");
        }
    }
}
