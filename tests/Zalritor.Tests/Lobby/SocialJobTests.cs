/*
 * With the NoOp social provider, checks the initial friends state and then sends four social
 * commands, waiting for each one's toast. Adding a friend and direct messages are refused as
 * unavailable; inviting and joining a friend's team answer with reasons about rooms.
 */
using Xunit;
using Zalritor.Tests.Harness;

namespace Zalritor.Tests.Lobby
{
    [Collection("Engine")]
    public class SocialJobTests
    {
        /// <summary>Without a social server the NoOp provider answers: empty friends, each action refused with its reason.</summary>
        [Fact]
        public void NoOpProviderAnswersEverySocialCommand()
        {
            using var game = GameHarness.Guest();
            Assert.Equal(("\"noop\"", "true", "\"Sign in to see friends.\""),
                (game.State("lobby.social.provider"), game.State("lobby.social.loaded"), game.State("lobby.social.emptyMessage")));

            (string command, object payload, string toast)[] cases =
            {
                ("add-friend", new { userId = "u1", username = "Bob" }, "social-unavailable"),
                ("send-direct-message", new { userId = "u1", text = "hi" }, "social-unavailable"),
                ("invite-friend-to-room", new { userId = "u1" }, "Join a room first to invite friends."),
                ("join-friend-team", new { userId = "u1" }, "That friend is not in a room right now."),
            };
            foreach (var c in cases)
            {
                game.Command(c.command, c.payload);
                // The toast is read as a JSON string, so the expected text is wrapped in quotes
                // before comparing.
                Frames.Until(() => game.State("lobby.social.toast") == "\"" + c.toast + "\"", c.command + "'s answer");
            }
            // The refused message leaves no trace: the direct-message list is still empty.
            Assert.Equal("[]", game.State("lobby.social.directMessages"));
        }
    }
}
