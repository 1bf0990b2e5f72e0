using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zalritor.Net
{
    /// <summary>
    /// Static facade the game calls for everything network. Each member forwards to
    /// <see cref="NetworkProvider.Current"/>; with no provider, queries answer "not connected, no
    /// room" and commands do nothing.
    /// </summary>
    public static class NetworkSession
    {
        static INetworkProvider P => NetworkProvider.Current;

        /// <summary>
        /// GameObjects that receive the provider's callbacks (OnJoinedRoom, OnEvent, ...) by
        /// SendMessage. Null until a caller creates it; callers may reset it to null.
        /// </summary>
        public static HashSet<GameObject> CallbackTargets { get; set; }

        /// <summary>The name the local player goes by, kept here for the lobby.</summary>
        public static string LocalPlayerName { get; set; } = "";

        public static bool IsConnected => P != null && P.IsConnected;
        public static bool IsConnectedAndReady => P != null && P.IsConnectedAndReady;
        public static ConnectionState ConnectionState => P != null ? P.ConnectionState : ConnectionState.Disconnected;
        public static ClientState ConnectionStateDetailed => P != null ? P.ConnectionStateDetailed : ClientState.PeerCreated;

        public static Room Room => P?.CurrentRoom;
        public static bool InRoom => P != null && P.InRoom;
        public static bool IsMasterClient => P != null && P.IsMasterClient;
        public static int PlayerCount => Players.Length;

        public static NetworkPlayer LocalPlayer => P?.LocalPlayer;
        public static NetworkPlayer[] Players => P?.Players ?? Array.Empty<NetworkPlayer>();
        public static NetworkPlayer[] OtherPlayers => P?.OtherPlayers ?? Array.Empty<NetworkPlayer>();

        /// <summary>The player the room names as master, or null outside a room.</summary>
        public static NetworkPlayer MasterClient
        {
            get
            {
                foreach (var player in Players)
                    if (player != null && player.IsMasterClient) return player;
                return null;
            }
        }

        public static double Time => P != null ? P.Time : UnityEngine.Time.unscaledTimeAsDouble;
        public static int ServerTimestamp => P != null ? P.ServerTimestamp : Environment.TickCount;
        public static int GetPing() => P != null ? P.GetPing() : 0;

        public static RoomInfo[] GetRoomList() => P?.GetRoomList() ?? Array.Empty<RoomInfo>();

        public static void Connect(string gameVersion) => P?.Connect(gameVersion);
        public static void Disconnect() => P?.Disconnect();
        public static void LeaveRoom() => P?.LeaveRoom();
        public static void JoinRoom(string roomName) => P?.JoinRoom(roomName);

        /// <summary>
        /// True when the create request was handed to a provider. The room itself arrives later,
        /// with OnJoinedRoom.
        /// </summary>
        public static bool CreateRoom(string roomName, RoomOptions roomOptions, TypedLobby lobby)
        {
            if (P == null) return false;
            P.CreateRoom(roomName, roomOptions, lobby);
            return true;
        }

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group, object[] data = null)
            => P?.Instantiate(prefabName, position, rotation, group, data);
    }
}
