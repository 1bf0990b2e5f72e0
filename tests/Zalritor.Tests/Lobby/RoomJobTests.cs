/*
 * Covers the ways a guest reaches a room: joining a listed room by id, quick-join, start-training
 * and create-room. Joining and create-room pass through the Garage scene, where GameData.s holds
 * the chosen room name, host flag and map. garage-go then connects and loads that map. For rooms
 * the game hosts itself, the test reads the room server's /rooms listing over HTTP to see what was
 * published.
 */
using Newtonsoft.Json.Linq;
using UnityEngine.SceneManagement;
using Xunit;
using Zalritor.Net;
using Zalritor.Tests.Harness;

namespace Zalritor.Tests.Lobby
{
    [Collection("Engine")]
    public class RoomJobTests
    {
        /// <summary>join-room on a listed room (with a stale map in the payload) opens the garage; GO enters its map and room.</summary>
        [Fact]
        public void JoinListedRoomThroughTheGarageIntoItsMap()
        {
            using var game = GameHarness.Guest();
            using var other = OtherClient.Host(game, "bob", "Arena", 42);
            Frames.Until(() => game.State("lobby.rooms")?.Contains("\"label\":\"42\"") == true, "the room listed");
            // Only one room is hosted, so the first listed entry is the other client's; its id is
            // what join-room needs.
            string id = (string)JArray.Parse(game.State("lobby.rooms"))[0]["id"];

            // The payload names Soccar, yet the assertion below expects Arena: the room's listed
            // map wins over the one sent.
            game.Command("join-room", new { id, map = "Soccar" });
            Frames.Until(() => SceneManager.GetActiveScene().name == "Garage", "the garage");
            Assert.Equal((id, false, "Arena"), (GameData.s.chosenRoomName, GameData.s.choices.isHost, GameData.s.choices.chosenMap.name));

            game.Command("garage-go");
            // PlayerCount comes from the roster messages the other client receives, so 2 proves
            // the server put the game into that room.
            Frames.Until(() => NetworkSession.InRoom && other.PlayerCount == 2, "the game in the other player's room");
            Assert.Equal("Arena", SceneManager.GetActiveScene().name);
        }

        /// <summary>quick-join joins the listed room; with none it creates on the last map; start-training goes straight to the map, hosting a listed room.</summary>
        [Fact]
        public void QuickJoinJoinsOrCreatesAndTrainingHostsOnTheMap()
        {
            // Three fresh games run in turn. The hosting client leaves when the first block ends,
            // so the second game finds no room to join.
            using (var game = GameHarness.Guest())
            using (var other = OtherClient.Host(game, "bob", "Arena", 42))
            {
                Frames.Until(() => game.State("lobby.rooms")?.Contains("\"label\":\"42\"") == true, "the room listed");
                game.Command("quick-join");
                Frames.Until(() => SceneManager.GetActiveScene().name == "Garage", "the garage");
                Assert.Equal((other.RoomId, false), (GameData.s.chosenRoomName, GameData.s.choices.isHost));
            }
            using (var game = GameHarness.Guest())
            {
                game.Command("quick-join");
                Frames.Until(() => SceneManager.GetActiveScene().name == "Garage", "the garage");
                // With nothing listed, quick-join makes the game the host on Arena.
                Assert.Equal((true, "Arena"), (GameData.s.choices.isHost, GameData.s.choices.chosenMap.name));
            }
            using (var game = GameHarness.Guest())
            {
                game.Command("start-training");
                Frames.Until(() => NetworkSession.InRoom, "the hosted room");
                Assert.Equal("Arena", SceneManager.GetActiveScene().name);
                using var http = new HttpClient();
                // start-training skips the garage; the server's listing is polled until a room
                // with levelName Arena appears.
                Frames.Until(() => http.GetStringAsync(game.Servers.BaseUrl + "/rooms").Result.Contains("\"levelName\":\"Arena\""), "the hosted room listed");
            }
        }

        /// <summary>create-room with a minimum level and max level -1 (no maximum) hosts a room whose maxLevel stays -1.</summary>
        [Fact]
        public void CreateRoomWithAMinimumAndNoMaximumListsNoMaximum()
        {
            using var game = GameHarness.Guest();
            game.Command("create-room", new { mapIndex = 0, minLevel = 5, maxLevel = -1 });
            Frames.Until(() => SceneManager.GetActiveScene().name == "Garage", "the garage");
            game.Command("garage-go");
            Frames.Until(() => NetworkSession.InRoom, "the hosted room");
            using var http = new HttpClient();
            JToken listed = null;
            // The lambda assigns listed as it polls: it stays null until the first room's metadata
            // exists, which keeps the wait going.
            Frames.Until(() => (listed = JArray.Parse(http.GetStringAsync(game.Servers.BaseUrl + "/rooms").Result).FirstOrDefault()?["metadata"]) != null, "the hosted room listed");
            // A maxLevel of -1 must reach the listing unchanged, next to the minimum of 5.
            Assert.Equal((5, -1), ((int)listed["minLevel"], (int)listed["maxLevel"]));
        }
    }
}
