/*
 * Drives the lobby chat end to end: this game signs in through the page and is steered by page
 * commands, while other accounts and moderators act by posting straight to chat.php and
 * playerLogin.php. Each step waits with Frames.Until on the page's published state (lobby.chat,
 * lobby.social.directMessages, lobby.dmActive, lobby.isMod), since server effects reach the game
 * over later frames. SignInAgain swaps accounts in the same running game, which lets the tests
 * check that mail and moderator rights do not carry over.
 */
using Newtonsoft.Json.Linq;
using Xunit;
using Zalritor.Tests.Harness;
using Zalritor.UI.Chat;

namespace Zalritor.Tests.Lobby
{
    /// <summary>
    /// Tests in the "Engine" collection are not run in parallel with one another by xUnit.
    /// </summary>
    [Collection("Engine")]
    public class ChatJobTests
    {
        /// <summary>Another player's line in the lobby chat, as their game sends it.</summary>
        internal static void Say(string login, string text)
            => Php.Post("chat.php", ("command", "sendLobbyChat"), ("formLogin", login), ("formNickname", login + "Nick"), ("myMessagesTxt", text),
                ("game", "tankoff"), ("context", ChatScope.ContextFor(false)), ("room", ""));

        /// <summary>
        /// Parses the page's chat rows and returns the id of the first row whose message contains
        /// the text; First throws if no row matches, so call it only after the line is shown.
        /// </summary>
        internal static string IdOf(GameHarness game, string text)
            => (string)JArray.Parse(game.State("lobby.chat")).First(r => ((string)r["message"]).Contains(text))["id"];

        /// <summary>A line is sent and shown; a moderator removes it and the staff mail reaches the page, which marks it read; the next account does not get it.</summary>
        [Fact]
        public void ChatLineThenStaffMailMarkedRead()
        {
            using var game = Lobbies.SignIn("chatter");
            game.Command("send-chat-message", new { text = "hello all" });
            Frames.Until(() => game.State("lobby.chat")?.Contains("hello all") == true, "the line in the chat");
            // The shown message is the bare text, while originalMessage keeps the bracketed prefix
            // built from the nickname "chatterNick" that Lobbies.SignIn registers.
            Assert.Contains("\"message\":\"hello all\",\"originalMessage\":\"[chatterNick L1] hello all\"", game.State("lobby.chat"));
            Assert.Contains("\"mine\":true", game.State("lobby.chat"));
            Frames.Until(() => game.State("lobby.online") == "[{\"nickname\":\"chatterNick\"}]", "the lobby presence");

            // The delete below is authorized by this login and password, so the account has to
            // exist first.
            Php.Register("adminuser", "pw", "Staff");
            Assert.Equal("success", Php.Post("chat.php", ("command", "delete"), ("formLogin", "adminuser"), ("formPassword", "pw"), ("msgID", IdOf(game, "hello all"))));
            Frames.Until(() => game.State("lobby.social.directMessages")?.Contains("removed your message") == true, "the staff mail");
            // The mail id is read from the backend directly; marking it read goes through the
            // page, and the poll waits until the backend answers "Nothing New".
            var mail = JArray.Parse(Php.Post("chat.php", ("command", "getLobbyMail"), ("formLogin", "chatter"), ("formPassword", "pw")));
            game.Command("mark-lobby-mail-read", new { ids = (string)mail[0]["id"] });
            Frames.Until(() => Php.Post("chat.php", ("command", "getLobbyMail"), ("formLogin", "chatter"), ("formPassword", "pw")) == "Nothing New", "the mail read");

            // Signing another account into the same game checks that the previous account's staff
            // mail is dropped.
            SignInAgain(game, "other");
            Assert.DoesNotContain("removed your message", game.State("lobby.social.directMessages"));
        }

        /// <summary>Logs out and signs in with another account through the page.</summary>
        static void SignInAgain(GameHarness game, string login)
        {
            game.Command("logout");
            Frames.Until(() => game.State("auth.logged") == "false", "logged out");
            Lobbies.SignIn(game, login);
        }

        /// <summary>More staff mail than the 50 direct-message rows hold: once closed, the mail thread stays closed.</summary>
        [Fact]
        public void StaffMailBeyondTheRowCapStaysClosed()
        {
            using var game = Lobbies.SignIn("chatter");
            Php.Register("adminuser", "pw", "Staff");
            // 51 kicks give one mail more than the 50 rows hold, so the wait below expects the
            // open thread to be capped at 50.
            for (int i = 0; i < 51; i++)
                Php.Post("chat.php", ("command", "kick"), ("formLogin", "adminuser"), ("formPassword", "pw"), ("msgLogin", "chatter"));
            Frames.Until(() => game.State("lobby.dmActive") == "true" && JArray.Parse(game.State("lobby.social.directMessages") ?? "[]").Count == 50, "the staff mail thread");

            game.Command("close-direct-message");
            // Counts 60 frames, giving the page time to reopen the thread if it were going to.
            int frames = 0;
            Frames.Until(() => ++frames > 60, "a second of frames");
            Assert.Equal("false", game.State("lobby.dmActive"));
        }

        /// <summary>A moderator deletes lines, kicks (one whose line is already deleted), bans and blocks players from the page; rows go and the server acts; the next account is no moderator.</summary>
        [Fact]
        public void ModeratorDeletesKicksBansAndBlocks()
        {
            using var game = Lobbies.SignIn("adminuser");
            // Each player is registered before speaking; troll speaks twice so that it still has a
            // line after its first one is deleted.
            foreach (var p in new[] { "spammer", "troll", "pest", "rude" })
            {
                Php.Register(p, "pw", p + "Nick");
                Say(p, "line from " + p);
            }
            Say("troll", "more from troll");
            Frames.Until(() => game.State("lobby.chat")?.Contains("more from troll") == true && game.State("lobby.isMod") == "true", "the lines, as moderator");

            // Deleting troll's first line and waiting for it to go means the later kick meets a
            // player whose line is already deleted.
            game.Command("delete-msg", new { id = IdOf(game, "line from troll") });
            Frames.Until(() => !game.State("lobby.chat").Contains("line from troll"), "the deleted row gone");
            game.Command("delete-msg", new { id = IdOf(game, "line from spammer") });
            game.Command("kick-user", new { login = "troll" });
            game.Command("ban-user", new { login = "pest" });
            game.Command("block-user", new { login = "rude" });
            Frames.Until(() => !game.State("lobby.chat").Contains("line from") && !game.State("lobby.chat").Contains("more from"), "every row gone");

            // Reading the chat as "rude" shows what the server removed for everyone, not just what
            // this page hides.
            string left = Php.Post("chat.php", ("command", "getLobbyChat"), ("formLogin", "rude"), ("lastMsgID", "0"), ("game", "tankoff"), ("context", ChatScope.ContextFor(false)), ("room", ""));
            Assert.DoesNotContain("spammer", left);
            Assert.DoesNotContain("troll", left);
            Assert.Contains("line from rude", left); // blocking hides a player for the blocker only
            // The ban is enforced at login; the block is stored on the moderator's account and
            // comes back in its login reply.
            Assert.Equal("banned", Php.Post("playerLogin.php", ("formLogin", "pest"), ("formPassword", "pw")));
            Assert.Contains("\"blockedLogins\":\"rude\"", Php.Post("playerLogin.php", ("formLogin", "adminuser"), ("formPassword", "pw")));

            // After switching to an ordinary account, the moderator flag has to drop.
            SignInAgain(game, "rude");
            Assert.Equal("false", game.State("lobby.isMod"));
        }
    }
}
