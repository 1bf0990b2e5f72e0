using UnityEngine;
using Zalritor.Net.Colyseus;

namespace Zalritor.Net
{
    /// <summary>
    /// Marks a GameObject as shared through the room: its view id, owning actor, instantiation data,
    /// the components whose OnNetworkSerialize streams its state, and RPC sending.
    /// </summary>
    public class NetworkView : MonoBehaviour
    {
        public int ViewId { get; set; }
        public int OwnerId { get; set; }
        public object[] InstantiationData { get; set; }

        [SerializeField] Component[] observedComponents;

        /// <summary>
        /// Components streamed by OnNetworkSerialize. Unless configured, the object's
        /// NetworkBehaviours.
        /// </summary>
        public Component[] ObservedComponents
        {
            get
            {
                if (observedComponents == null || observedComponents.Length == 0)
                    observedComponents = GetComponents<NetworkBehaviour>();
                return observedComponents;
            }
            set { observedComponents = value; }
        }

        /// <summary>The owning player as the room's roster has it, or null if unknown.</summary>
        public NetworkPlayer Owner => NetworkProvider.Current?.GetPlayerById(OwnerId);

        /// <summary>True when the local player owns this view (also outside any room, where both ids are 0).</summary>
        public bool IsMine => OwnerId == (NetworkProvider.Current?.LocalPlayer?.ActorId ?? 0);

        public void SendRpc(string methodName, RpcTarget target, params object[] parameters)
            => NetworkProvider.Current?.SendRpc(this, methodName, target, parameters);

        /// <summary>Sends the RPC to one player only.</summary>
        public void SendRpc(string methodName, NetworkPlayer targetPlayer, params object[] parameters)
            => (NetworkProvider.Current as ColyseusProvider)?.SendRpcToPlayer(this, methodName, targetPlayer, parameters);
    }
}
