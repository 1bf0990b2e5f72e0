using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zalritor.Net;

namespace Zalritor.Tests.Match;

/// <summary>
/// A room held in memory in place of the network provider: the local player is master unless a
/// test says otherwise, and every RPC sent is recorded instead of delivered.
/// </summary>
sealed class FakeNet : INetworkProvider
{
    /// <summary>
    /// Each sent RPC is stored with its method name, target and arguments, in the order sent, for
    /// tests to assert on.
    /// </summary>
    public readonly List<(string Method, RpcTarget Target, object[] Args)> Rpcs = new List<(string, RpcTarget, object[])>();
    public readonly List<NetworkPlayer> Others = new List<NetworkPlayer>();
    public readonly NetworkPlayer Local = new NetworkPlayer(1, "me", true) { IsMasterClient = true };
    public Room Room = new Room("room-1", 10);
    public double Clock;

    public bool IsMasterClient => Local.IsMasterClient;
    /// <summary>
    /// The local player always comes first in Players, followed by the others in the order they
    /// were added.
    /// </summary>
    public NetworkPlayer[] Players => new[] { Local }.Concat(Others).ToArray();
    public NetworkPlayer[] OtherPlayers => Others.ToArray();
    public NetworkPlayer LocalPlayer => Local;
    /// <summary>
    /// Returns null for an actor id that matches no player.
    /// </summary>
    public NetworkPlayer GetPlayerById(int actorId) => Players.FirstOrDefault(p => p.ActorId == actorId);
    /// <summary>
    /// PlayerCount is refreshed on every read, so adding players to Others needs no other
    /// bookkeeping.
    /// </summary>
    public Room CurrentRoom { get { if (Room != null) Room.PlayerCount = Players.Length; return Room; } }
    public bool InRoom => Room != null;
    public bool IsConnected => true;
    public bool IsConnectedAndReady => true;
    public ConnectionState ConnectionState => ConnectionState.Connected;
    public ClientState ConnectionStateDetailed => ClientState.Joined;
    /// <summary>
    /// Clock is in seconds and the timestamp is whole milliseconds, truncated: 1.2345 gives 1234.
    /// </summary>
    public int ServerTimestamp => (int)(Clock * 1000);
    public double Time => Clock;
    public int GetPing() => 0;

    public void SendRpc(NetworkView view, string methodName, RpcTarget target, object[] parameters) => Rpcs.Add((methodName, target, parameters));
    public void SetRoomProperties(NetworkProperties propsToSet) { }
    public void SetPlayerProperties(int actorId, NetworkProperties propsToSet) { }
    public void Connect(string gameVersion) { }
    public void Disconnect() { }
    public void CreateRoom(string roomName, RoomOptions options, TypedLobby lobby) { }
    public void JoinRoom(string roomName) { }
    /// <summary>
    /// Clearing Room makes InRoom false and CurrentRoom null.
    /// </summary>
    public void LeaveRoom() => Room = null;
    public RoomInfo[] GetRoomList() => new RoomInfo[0];
    public GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group, object[] data) => null;
    public void RaiseEvent(byte eventCode, object content, RaiseEventTarget target, bool cache) { }
}
