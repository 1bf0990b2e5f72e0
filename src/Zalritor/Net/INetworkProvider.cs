/*
 * The backend contract: NetworkSession forwards to whichever implementation
 * NetworkProvider.Current holds, while Room, NetworkPlayer and NetworkView call SetRoomProperties,
 * SetPlayerProperties, GetPlayerById, LocalPlayer and SendRpc directly after updating their local
 * state.
 */
using UnityEngine;

namespace Zalritor.Net
{
    /// <summary>
    /// A network backend behind the <see cref="NetworkSession"/> facade: connection, rooms, players,
    /// spawned views, RPCs, properties, events and clocks.
    /// </summary>
    public interface INetworkProvider
    {
        void Connect(string gameVersion);
        void Disconnect();
        bool IsConnected { get; }
        bool IsConnectedAndReady { get; }
        ConnectionState ConnectionState { get; }
        ClientState ConnectionStateDetailed { get; }

        void CreateRoom(string roomName, RoomOptions options, TypedLobby lobby);
        void JoinRoom(string roomName);
        void LeaveRoom();
        RoomInfo[] GetRoomList();
        Room CurrentRoom { get; }
        bool InRoom { get; }
        bool IsMasterClient { get; }

        NetworkPlayer LocalPlayer { get; }
        NetworkPlayer[] OtherPlayers { get; }
        NetworkPlayer[] Players { get; }
        /// <summary>
        /// NetworkView.Owner passes its OwnerId here and treats null as an unknown owner.
        /// </summary>
        NetworkPlayer GetPlayerById(int actorId);

        GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group, object[] data);
        void SendRpc(NetworkView view, string methodName, RpcTarget target, object[] parameters);
        void SetRoomProperties(NetworkProperties propsToSet);
        /// <summary>
        /// Receives properties already merged into the player's local copy, possibly that very
        /// table, keyed by the player's ActorId.
        /// </summary>
        void SetPlayerProperties(int actorId, NetworkProperties propsToSet);
        void RaiseEvent(byte eventCode, object content, RaiseEventTarget target, bool cache);

        int ServerTimestamp { get; }
        /// <summary>
        /// Without a provider, NetworkSession uses Unity's unscaled time instead.
        /// </summary>
        double Time { get; }
        int GetPing();
    }
}
