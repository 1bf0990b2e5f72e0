using StandIn.Servers;
using Zalritor.Net;
using Zalritor.Tests.Harness;

namespace Zalritor.Tests.Lobby
{
    /// <summary>A booted game with its page open, at the login form once the game is connected (as a player first sees it), or signed in.</summary>
    static class Lobbies
    {
        public static GameHarness AtLoginForm(StandInServers servers = null)
        {
            var game = GameHarness.SignedOut(servers);
            game.OpenPage();
            game.Wait(() => NetworkSession.IsConnected && game.State("auth.logged") == "false", "the login form");
            return game;
        }

        public static GameHarness Guest(StandInServers servers = null)
        {
            var game = AtLoginForm(servers);
            game.Command("play-as-guest");
            game.Wait(() => game.State("auth.logged") == "true", "guest login");
            return game;
        }

        /// <summary>Registers the account (nickname login + "Nick") and signs in with it.</summary>
        public static GameHarness SignIn(string login)
        {
            var game = AtLoginForm();
            Php.Register(login, "pw", login + "Nick");
            game.Command("login", new { username = login, password = "pw" });
            game.Wait(() => game.State("auth.logged") == "true", login + " signed in");
            return game;
        }
    }
}
