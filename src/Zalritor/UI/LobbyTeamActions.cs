using System;
using System.Collections.Generic;
using Zalritor.Net.Nakama;

namespace Zalritor.UI
{
    /// <summary>
    /// Team rules of the lobby: following a friend into their advertised room, and the leader's
    /// removal of a member, which every client receives and only the named member acts on.
    /// </summary>
    public static class LobbyTeamActions
    {
        /// <summary>Joins the room the friend advertises; false with a reason when there is none.</summary>
        public static bool TryJoinAdvertisedTeam(ISocialProvider social, string friendUserId, Action<string, string> joinRoom, out string reason)
        {
            if (string.IsNullOrEmpty(friendUserId))
            {
                reason = "Choose a friend first.";
                return false;
            }
            if (social == null || !social.TryGetFriendRoom(friendUserId, out var presence)
                || presence == null || string.IsNullOrEmpty(presence.RoomId))
            {
                reason = "That friend is not in a room right now.";
                return false;
            }
            reason = null;
            joinRoom(presence.RoomId, presence.MapName ?? "");
            return true;
        }

        /// <summary>
        /// Only the room's master may remove a member, never itself, and only a member of the
        /// room's roster. On success the removal is sent through send.
        /// </summary>
        public static bool TryRequestRemoval(bool inRoom, bool isMaster, int localActorId, int targetActorId,
            List<int> roster, Action<int> send, out string reason)
        {
            if (!inRoom)
            {
                reason = "Join a room first.";
                return false;
            }
            if (!isMaster)
            {
                reason = "Only the team leader can remove members.";
                return false;
            }
            if (targetActorId == localActorId)
            {
                reason = "You cannot remove yourself.";
                return false;
            }
            if (targetActorId <= 0 || roster == null || !roster.Contains(targetActorId))
            {
                reason = "That player is not in this room.";
                return false;
            }
            reason = null;
            send(targetActorId);
            return true;
        }

        /// <summary>
        /// A removal is honored only when it names this client and comes from the current master;
        /// then leave runs and the result is true.
        /// </summary>
        public static bool TryHonorRemoval(int fromActorId, int localActorId, int targetActorId, int masterActorId, Action leave)
        {
            if (targetActorId <= 0 || targetActorId != localActorId) { return false; }
            if (fromActorId <= 0 || fromActorId != masterActorId || fromActorId == localActorId) { return false; }
            leave?.Invoke();
            return true;
        }
    }
}
