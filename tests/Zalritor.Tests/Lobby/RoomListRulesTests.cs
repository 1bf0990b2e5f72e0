/*
 * Hosts six rooms whose properties differ in map, display id, max players and an extra property.
 * It checks which rooms the lobby lists and what each entry is marked with. It also checks that a
 * direct join refuses the level-locked room while quick-join passes over it and the full room.
 * Host's positional arguments are map, display id, max players, then property overrides.
 */
using Newtonsoft.Json.Linq;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;
using Zalritor.Tests.Harness;

namespace Zalritor.Tests.Lobby
{
    [Collection("Engine")]
    public class RoomListRulesTests
    {
        /// <summary>
        /// Six rooms: the list hides a starting race, another network version and an unknown map;
        /// a level-locked room is listed but refused; quick-join skips it and the full one.
        /// </summary>
        [Fact]
        public void ListingJoinAndQuickJoinFollowTheRoomRules()
        {
            using var game = GameHarness.Guest();
            var others = new[]
            {
                OtherClient.Host(game, "bob", "Arena", 11, 10, ("minLevel", 50)),
                OtherClient.Host(game, "bob", "Arena", 12, 3),
                OtherClient.Host(game, "bob", "Race1", 13, 10, ("countdownToRace", 30)),
                OtherClient.Host(game, "bob", "Race1", 14, 10, ("countdownToRace", 5)),
                OtherClient.Host(game, "bob", "Arena", 15, 10, ("netVersion", 2)),
                OtherClient.Host(game, "bob", "Moon", 16),
            };
            try
            {
                // A total of 6 players means one per room, so all six rooms, hidden ones included,
                // have been polled before the list is read.
                Frames.Until(() => game.State("lobby.totalPlayers") == "6", "every room polled");
                var listed = JArray.Parse(game.State("lobby.rooms")).ToDictionary(r => (string)r["label"]);
                // 14 (countdown 5), 15 (netVersion 2) and 16 (map Moon) are hidden, while 13,
                // whose countdown is 30, stays listed.
                Assert.Equal(new[] { "11", "12", "13" }, listed.Keys.OrderBy(k => k));
                Assert.Equal((true, false, "Lv 50+"), ((bool)listed["11"]["locked"], (bool)listed["11"]["full"], (string)listed["11"]["levelReq"]));
                // Room 12, hosted with a max of 3, is marked full but not locked.
                Assert.Equal((false, true, 1), ((bool)listed["12"]["locked"], (bool)listed["12"]["full"], (int)listed["12"]["maxPlayers"]));

                game.Command("join-room", new { id = (string)listed["11"]["id"] });
                // A refused join changes no state to wait on, so a fixed 120 frames pass before
                // checking that the game stayed in the Lobby.
                Engine.Step(120);
                Assert.Equal("Lobby", SceneManager.GetActiveScene().name);

                game.Command("quick-join");
                Frames.Until(() => SceneManager.GetActiveScene().name == "Garage", "the garage");
                // Skipping 11 (locked) and 12 (full), quick-join lands in 13 with its Race1 map.
                Assert.Equal(((string)listed["13"]["id"], "Race1"), (GameData.s.chosenRoomName, GameData.s.choices.chosenMap.name));
            }
            finally
            {
                // Every hosting client leaves its room even when an assertion above fails.
                foreach (var other in others) other.Dispose();
            }
        }
    }
}
