using UnityEngine;

namespace Zalritor.Net
{
    /// <summary>
    /// A MonoBehaviour that reaches its object's <see cref="Zalritor.Net.NetworkView"/> and receives
    /// the network callbacks it overrides (sent by name to the session's callback targets and to
    /// spawned objects).
    /// </summary>
    public class NetworkBehaviour : MonoBehaviour
    {
        NetworkView _networkView;

        /// <summary>
        /// The view on this object, looked up on first use (the provider adds it after the object's Awake).
        /// </summary>
        public NetworkView NetworkView
        {
            get
            {
                if (_networkView == null) _networkView = GetComponent<NetworkView>();
                return _networkView;
            }
        }

        public virtual void OnConnectedToMaster() { }
        public virtual void OnJoinedLobby() { }
        public virtual void OnCreatedRoom() { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnLeftRoom() { }
        public virtual void OnMasterClientSwitched(NetworkPlayer newMaster) { }
        public virtual void OnDisconnectedFromServer() { }
        public virtual void OnConnectFailed(DisconnectCause cause) { }
        public virtual void OnConnectionFail(DisconnectCause cause) { }
        public virtual void OnRoomPropertiesChanged(NetworkProperties props) { }
        public virtual void OnPlayerDisconnected(NetworkPlayer networkPlayer) { }
        public virtual void OnNetworkInstantiate(NetworkMessageInfo info) { }
        public virtual void OnNetworkSerialize(NetworkStream stream, NetworkMessageInfo info) { }
    }
}
