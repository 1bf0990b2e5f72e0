/*
 * Drives one account through the page's commands, starting at the login form. Registering signs it
 * in. A wrong password leaves only a form message, and the right one signs in. A speed-hack report
 * filed against the account through the PHP backend turns the next login into a banned reply.
 * Play-as-guest then still signs in. Each command is followed by a Frames.Until wait on page
 * state, so every login starts only after the previous logout has landed.
 */
using Xunit;
using Zalritor.Tests.Harness;

namespace Zalritor.Tests.Lobby
{
    [Collection("Engine")]
    public class AccountJobTests
    {
        /// <summary>register, logout, wrong password, login, banned reply, then guest: each through the page.</summary>
        [Fact]
        public void RegisterLogoutLoginBannedAndGuest()
        {
            using var game = GameHarness.AtLoginForm();

            game.Command("register", new { username = "ace1", password = "pw1", nickname = "Ace One" });
            Frames.Until(() => game.State("auth.logged") == "true", "the new account signed in");
            // Page state comes back as JSON text, so strings carry their quotes ("\"Ace One\"")
            // while booleans read bare true or false.
            Assert.Equal(("\"Ace One\"", "true"), (game.State("player.nickname"), game.State("auth.isRegistered")));

            game.Command("logout");
            Frames.Until(() => game.State("auth.logged") == "false", "logged out");

            game.Command("login", new { username = "ace1", password = "nope" });
            // The wait keys on the form text rather than auth.logged, because a refused login
            // leaves logged at "false" just as the logout did.
            Frames.Until(() => game.State("auth.formText")?.Contains("Password is wrong") == true, "the wrong-password reply");
            game.Command("login", new { username = "ace1", password = "pw1" });
            Frames.Until(() => game.State("auth.logged") == "true", "signed in");
            Assert.Equal("\"ace1\"", game.State("player.login"));

            game.Command("logout");
            Frames.Until(() => game.State("auth.logged") == "false", "logged out");
            // The account reports its own speed hack, which bans it.
            Php.Post("reportPlayer.php", ("type", "SpeedHack"), ("login", "ace1"), ("reportLogin", "ace1"));
            game.Command("login", new { username = "ace1", password = "pw1" });
            Frames.Until(() => game.State("auth.formText")?.Contains("banned") == true, "the banned reply");
            // The banned reply is only a message, so the player must still be signed out.
            Assert.Equal("false", game.State("auth.logged"));

            game.Command("play-as-guest");
            Frames.Until(() => game.State("auth.logged") == "true", "guest login");
            Assert.Equal("true", game.State("auth.isGuest"));
        }
    }
}
