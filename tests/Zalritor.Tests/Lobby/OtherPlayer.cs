using UnityEngine;
using Zalritor.Net;
using Zalritor.Net.Colyseus;
using Zalritor.Tests.Harness;

namespace Zalritor.Tests.Lobby
{
    /// <summary>Another game's network client in the same room server: it hosts a room as a host's GameManager lists one.</summary>
    sealed class OtherPlayer : IDisposable
    {
        public readonly ColyseusProvider Net;

        /// <param name="props">listed room properties beside (or replacing) the usual ones</param>
        public OtherPlayer(GameHarness game, string map, int displayId, byte maxPlayers = 10, params (string key, object value)[] props)
        {
            Net = new ColyseusProvider(game.Servers.BaseUrl, Resources.Load<NetworkPrefabRegistry>(ColyseusBootstrap.PrefabRegistryAsset), null);
            Net.Connect(Zalritor.Game.gameVersion);
            var listed = new NetworkProperties
            {
                { "levelName", map }, { "displayId", displayId }, { "roomNicknames", "Bob" }, { "minLevel", 0 },
                { "maxLevel", -1 }, { "netVersion", 1 }, { "curGameState", 1 },
            };
            foreach (var p in props) listed[p.key] = p.value;
            Net.CreateRoom("Room " + displayId, new RoomOptions { MaxPlayers = maxPlayers, CustomRoomProperties = listed, CustomRoomPropertiesForLobby = listed.Keys.Cast<string>().ToArray() }, TypedLobby.Default);
            game.Wait(() => Net.InRoom, "the other player's room");
        }

        public void Dispose() => Net.Dispose();
    }
}
