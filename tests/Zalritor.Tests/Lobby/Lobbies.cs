using Zalritor.Tests.Harness;

namespace Zalritor.Tests.Lobby
{
    static class Lobbies
    {
        /// <summary>Registers the account (nickname login + "Nick") and signs in with it.</summary>
        public static GameHarness SignIn(string login) => SignIn(GameHarness.AtLoginForm(), login);

        /// <summary>The same on a game already at the login form.</summary>
        public static GameHarness SignIn(GameHarness game, string login)
        {
            Php.Register(login, "pw", login + "Nick");
            game.Command("login", new { username = login, password = "pw" });
            Frames.Until(() => game.State("auth.logged") == "true", login + " signed in");
            return game;
        }
    }
}
