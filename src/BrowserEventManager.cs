using System;
using UnityEngine;

/// <summary>
/// Game events offered to the hosting page's invite features: joining a room (with the room an
/// invite would point at) and leaving it. Listeners subscribe to each event's Raised.
/// </summary>
public class BrowserEventManager {
	public class Event<T> {
		public event Action<T> Raised;

		public void Raise(T payload) {
			Debug.Log("[BrowserEvent] " + JsonUtility.ToJson(payload));
			Raised?.Invoke(payload);
		}
	}

	public class Event {
		public event Action Raised;

		public void Raise() {
			Raised?.Invoke();
		}
	}

	public static readonly BrowserEventManager Instance = new BrowserEventManager();

	public readonly Event<RoomJoinedPayload> OnRoomJoinedForInvite = new Event<RoomJoinedPayload>();
	public readonly Event OnRoomLeftForInvite = new Event();
}
