using UnityEngine;
using UnityEngine.SceneManagement;
using Zalritor.Tests.Harness;

namespace Zalritor.Tests.Components
{
    using Game = Zalritor.Game;

    /// <summary>A guest in the lobby, or in a map entered by "start-training" with a spawned client.</summary>
    static class Play
    {
        public static GameHarness Guest()
        {
            var game = GameHarness.SignedOut();
            game.OpenPage();
            game.Until(() => game.State("auth.logged") == "false", "the login form");
            game.Command("play-as-guest");
            game.Until(() => game.State("auth.logged") == "true", "guest login");
            return game;
        }

        /// <summary>Map <paramref name="mapIndex"/> of maps.json (0 Arena, 1 Soccar, 2 Race1), joined on the red team.</summary>
        public static GameHarness Map(int mapIndex = 0)
        {
            var game = Guest();
            PlayerPrefs.SetInt("LastLobbyMapIndex", mapIndex);
            game.Command("start-training");
            game.Until(() =>
            {
                if (!Game.s.hasClient && CanvasGame.s != null && CanvasGame.s.chooseTeamPanel.activeInHierarchy) CanvasGame.s.chooseTeam("red");
                return Game.s.hasClient && Game.s.client.curEntity != null;
            }, "the client in " + SceneManager.GetActiveScene().name, 3000);
            return game;
        }
    }
}
