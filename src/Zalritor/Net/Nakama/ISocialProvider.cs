/*
 * Declares the contract for a social backend covering sign-in, profile, chat, scores, match
 * allocation, friends, direct messages and room invites with presence. Most requests return
 * nothing and report their outcome later through a callback argument or one of the events. State
 * is read through properties, and TryGetFriendRoom is the only method that answers directly.
 */
using System;
using System.Collections.Generic;

namespace Zalritor.Net.Nakama
{
    public interface ISocialProvider
    {
        bool IsAuthenticated { get; }
        SocialSession Session { get; }
        string ProviderId { get; }
        bool SupportsFriends { get; }
        /// <summary>
        /// Current friends list state, which an implementation may return even when friends are
        /// unsupported.
        /// </summary>
        SocialFriendsSnapshot FriendsSnapshot { get; }

        void BeginAuth(string exchangeCredential, string displayName);
        void EndAuth();
        void FetchProfile(Action<SocialProfile> onResult);
        void UpdateProfileField(string field, object value);
        void JoinChat(string gameChannel);
        void SendChat(string text);
        event Action<ChatMessage> OnChatMessage;
        void SubmitScore(string leaderboardId, long delta, Dictionary<string, string> metadata = null);
        void AllocateMatch(string roomType, Action<MatchAllocation> onResult);
        void RefreshFriends();
        void SyncImportedFriends(IReadOnlyCollection<string> externalFriendIds, IReadOnlyCollection<string> suppressedExternalIds);
        /// <summary>
        /// teamName defaults to an empty string, so callers may omit it.
        /// </summary>
        void InviteFriendToRoom(string friendUserId, string roomId, string mapName, Action<SocialActionResult> onResult, string teamName = "");
        void SendDirectMessage(string friendUserId, string text, Action<SocialActionResult> onResult);
        void AddFriend(string userId, string username, Action<SocialActionResult> onResult);
        void RemoveFriend(string userId, string username, Action<SocialActionResult> onResult);
        void SetRoomPresence(string roomId, string mapName);
        /// <summary>
        /// Looks up a friend's room from state already held, without a request or callback.
        /// </summary>
        bool TryGetFriendRoom(string friendUserId, out SocialRoomPresence presence);
        event Action<ChatMessage> DirectMessageReceived;
        event Action<SocialRoomInvite> RoomInviteReceived;
    }
}
