/*
 * Sends four refused login or register attempts from the login form. For each, it checks that
 * playerLogin.php's message reaches the form text exactly and that auth.logged stays "false". One
 * account registered directly at the backend supplies both the taken login and the taken nickname.
 * The other cases are an unknown login and a login with no password.
 */
using Newtonsoft.Json.Linq;
using Xunit;
using Zalritor.Tests.Harness;

namespace Zalritor.Tests.Lobby
{
    [Collection("Engine")]
    public class AccountRulesTests
    {
        /// <summary>Each refusal of playerLogin.php reaches the form as its message, and the player stays signed out.</summary>
        [Fact]
        public void LoginAndRegisterRefusalsShowTheirMessage()
        {
            using var game = GameHarness.AtLoginForm();
            // Registered through the backend, not the form, so the game itself stays signed out
            // for every case.
            Php.Register("taken", "pw", "TakenNick");
            (string command, object payload, string shown)[] cases =
            {
                ("login", new { username = "ghost", password = "x" }, "PROBLEM!\nWe cannot find that Login.\nHave you created an account?"),
                ("login", new { username = "taken" }, "PROBLEM!\nYou must enter your Login and Password!"),
                ("register", new { username = "taken", password = "pw", nickname = "Fresh" }, "PROBLEM!\nThat Login ID already exists!\n(Please choose another)"),
                ("register", new { username = "newbie", password = "pw", nickname = "TakenNick" }, "PROBLEM!\nNickname \"TakenNick\" already exists!\n(Please choose another)"),
            };
            foreach (var c in cases)
            {
                game.Command(c.command, c.payload);
                // formText is a JSON string, so it is parsed to undo the escaped newlines and
                // quotes before the exact comparison; the expected message also labels the wait.
                Frames.Until(() => game.State("auth.formText") is string t && (string)JToken.Parse(t) == c.shown, c.shown);
                Assert.Equal("false", game.State("auth.logged"));
            }
        }
    }
}
