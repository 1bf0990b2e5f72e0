using UnityEngine.StandIn;
using Xunit;

namespace Zalritor.Tests.Lobby
{
    [Collection("Engine")]
    public class LobbyChatRulesTests
    {
        /// <summary>A player who is not a moderator deletes their own line; deleting or kicking someone else is refused and their row stays.</summary>
        [Fact]
        public void OnlyOwnLinesGoWithoutModeratorRights()
        {
            using var game = Lobbies.SignIn("plain");
            Php.Register("other", "pw", "otherNick");
            ChatJobTests.Say("other", "their line");
            game.Command("send-chat-message", new { text = "my line" });
            game.Wait(() => game.State("lobby.chat")?.Contains("their line") == true && game.State("lobby.chat").Contains("my line"), "both lines");
            Assert.Equal("false", game.State("lobby.isMod"));

            game.Command("delete-msg", new { id = ChatJobTests.IdOf(game, "their line") });
            game.Command("kick-user", new { login = "other" });
            game.Command("delete-msg", new { id = ChatJobTests.IdOf(game, "my line") });
            game.Wait(() => !game.State("lobby.chat").Contains("my line"), "the own line gone");
            Engine.Step(60);
            Assert.Contains("their line", game.State("lobby.chat"));
        }
    }
}
