using Xunit;
using Zalritor.Tests.Harness;

namespace Zalritor.Tests.Lobby
{
    [Collection("Engine")]
    public class GuestSmokeTests
    {
        [Fact]
        public void GuestLogsIn()
        {
            using var game = new GameHarness();
            game.OpenPage();
            game.Until(() => game.State("auth.logged") == "false", "the login form");
            game.Command("play-as-guest");
            game.Until(() => game.State("auth.logged") == "true", "guest login");
            Assert.Equal("true", game.State("auth.isGuest"));
        }
    }
}
