using System;
using System.Collections.Generic;
using Zalritor.Net.Nakama;

namespace Zalritor.UI
{
    /// <summary>
    /// Room invites waiting for the player, oldest first, at most Capacity of them. A full queue
    /// drops its oldest invite to take a new one; a repeat of a queued invite (same sender and
    /// room) is refused.
    /// </summary>
    public sealed class LobbyInviteQueue
    {
        private readonly LinkedList<SocialRoomInvite> _items = new LinkedList<SocialRoomInvite>();

        public int Capacity { get; }

        public LobbyInviteQueue(int capacity)
        {
            Capacity = Math.Max(1, capacity);
        }

        public int Count => _items.Count;

        public bool HasPending => _items.Count > 0;

        /// <summary>False for an invite without a room, or one already queued.</summary>
        public bool Enqueue(SocialRoomInvite invite, out SocialRoomInvite dropped)
        {
            dropped = null;
            if (invite == null || string.IsNullOrEmpty(invite.RoomId)) { return false; }
            foreach (var queued in _items)
            {
                if (string.Equals(queued.FromUserId, invite.FromUserId, StringComparison.Ordinal)
                    && string.Equals(queued.RoomId, invite.RoomId, StringComparison.Ordinal))
                {
                    return false;
                }
            }
            if (_items.Count >= Capacity)
            {
                dropped = _items.First.Value;
                _items.RemoveFirst();
            }
            _items.AddLast(invite);
            return true;
        }

        /// <summary>The oldest invite, or null.</summary>
        public SocialRoomInvite Peek()
        {
            return _items.Count > 0 ? _items.First.Value : null;
        }

        /// <summary>Removes and returns the oldest invite, or null.</summary>
        public SocialRoomInvite Dequeue()
        {
            if (_items.Count == 0) { return null; }
            var invite = _items.First.Value;
            _items.RemoveFirst();
            return invite;
        }

        public void Clear()
        {
            _items.Clear();
        }
    }
}
