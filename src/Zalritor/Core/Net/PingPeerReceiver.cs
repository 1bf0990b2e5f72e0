using UnityEngine;
using Zalritor.Net;

namespace Zalritor.Core.Net {
	/// <summary>
	/// Peer-to-peer ping over the room: the local player's copy sends a numbered ping to the
	/// others, and every copy that receives one records it. The received counters belong to this
	/// client, not to one player object, so they are shared by all copies.
	/// </summary>
	public class PingPeerReceiver : NetworkBehaviour {
		static int lastReceivedSeq;
		static int lastSenderActorId;
		static int receivedCount;
		static int sentSeq;

		public int LastReceivedSeq => lastReceivedSeq;
		public int LastSenderActorId => lastSenderActorId;
		public int ReceivedCount => receivedCount;

		/// <summary>
		/// The copy owned by this client, or null when it has none in the scene.
		/// </summary>
		public static PingPeerReceiver FindActive() {
			foreach (var receiver in FindObjectsOfType<PingPeerReceiver>()) {
				if (receiver != null && receiver.isActiveAndEnabled && receiver.NetworkView != null && receiver.NetworkView.IsMine)
					return receiver;
			}
			return null;
		}

		/// <summary>
		/// Sends the next sequence number to the other players. Fails without sending when this
		/// client has no local actor.
		/// </summary>
		public bool TrySend(out int seq) {
			seq = 0;
			NetworkPlayer local = NetworkSession.LocalPlayer;
			if (local == null || local.ActorId <= 0 || NetworkView == null) return false;
			seq = ++sentSeq;
			NetworkView.SendRpc("RPCpingPeer", RpcTarget.Others, seq, local.ActorId);
			return true;
		}

		/// <summary>
		/// Forgets the last sender once this client has left the room or that sender is gone.
		/// </summary>
		public void RefreshSession() {
			if (lastSenderActorId == 0) return;
			if (!NetworkSession.InRoom) {
				lastSenderActorId = 0;
				return;
			}
			foreach (NetworkPlayer player in NetworkSession.Players) {
				if (player != null && player.ActorId == lastSenderActorId) return;
			}
			lastSenderActorId = 0;
		}

		[NetworkRpc]
		void RPCpingPeer(int seq, int senderActorId) {
			lastReceivedSeq = seq;
			lastSenderActorId = senderActorId;
			receivedCount++;
		}
	}
}
