/*
 * Implements the provider contract with no backend behind it. It reports itself unauthenticated,
 * without friend support and with a shared empty friends snapshot, and it ignores every call that
 * takes no callback. Each method that takes a callback still invokes it straight away with an
 * empty, null or failed result, so code waiting on a callback gets an answer instead of waiting
 * forever.
 */
using System;
using System.Collections.Generic;

namespace Zalritor.Net.Nakama
{
    public sealed class NoOpSocialProvider : ISocialProvider
    {
        /// <summary>
        /// One shared instance is returned on every read, so a change a caller makes to it is seen
        /// by all later readers. Loaded is true with no friends, so it reads as a finished empty
        /// list carrying a sign-in hint.
        /// </summary>
        private static readonly SocialFriendsSnapshot EmptySnapshot = new SocialFriendsSnapshot
        {
            ProviderId = "noop",
            Loaded = true,
            EmptyMessage = "Sign in to see friends."
        };

        public bool IsAuthenticated => false;

        public SocialSession Session => null;

        public string ProviderId => "noop";

        public bool SupportsFriends => false;

        public SocialFriendsSnapshot FriendsSnapshot => EmptySnapshot;

        /// <summary>
        /// The empty accessors keep no handler list, so subscribing does nothing and the event is
        /// never raised.
        /// </summary>
        public event Action<ChatMessage> OnChatMessage
        {
            add { }
            remove { }
        }

        public event Action<ChatMessage> DirectMessageReceived
        {
            add { }
            remove { }
        }

        public event Action<SocialRoomInvite> RoomInviteReceived
        {
            add { }
            remove { }
        }

        public void BeginAuth(string stableId, string displayName)
        {
        }

        public void EndAuth()
        {
        }

        public void FetchProfile(Action<SocialProfile> onResult)
        {
            // Hands back a default profile rather than null, so callers can read it without a null
            // check.
            onResult?.Invoke(new SocialProfile());
        }

        public void UpdateProfileField(string field, object value)
        {
        }

        public void JoinChat(string gameChannel)
        {
        }

        public void SendChat(string text)
        {
        }

        public void SubmitScore(string leaderboardId, long delta, Dictionary<string, string> metadata = null)
        {
        }

        public void AllocateMatch(string roomType, Action<MatchAllocation> onResult)
        {
            // The allocation is null, so callers must treat null as no match.
            onResult?.Invoke(null);
        }

        public void RefreshFriends()
        {
        }

        public void SyncImportedFriends(IReadOnlyCollection<string> externalFriendIds, IReadOnlyCollection<string> suppressedExternalIds)
        {
        }

        public void InviteFriendToRoom(string friendUserId, string roomId, string mapName, Action<SocialActionResult> onResult, string teamName = "")
        {
            // Fails with the error code "social-unavailable" and leaves Message null; the friend,
            // direct-message and remove methods below answer the same way.
            onResult?.Invoke(new SocialActionResult { Ok = false, Error = "social-unavailable" });
        }

        public void SendDirectMessage(string friendUserId, string text, Action<SocialActionResult> onResult)
        {
            onResult?.Invoke(new SocialActionResult { Ok = false, Error = "social-unavailable" });
        }

        public void AddFriend(string userId, string username, Action<SocialActionResult> onResult)
        {
            onResult?.Invoke(new SocialActionResult { Ok = false, Error = "social-unavailable" });
        }

        public void RemoveFriend(string userId, string username, Action<SocialActionResult> onResult)
        {
            onResult?.Invoke(new SocialActionResult { Ok = false, Error = "social-unavailable" });
        }

        public void SetRoomPresence(string roomId, string mapName)
        {
        }

        public bool TryGetFriendRoom(string friendUserId, out SocialRoomPresence presence)
        {
            // The out value is set to null, as the language requires, before reporting that no
            // room was found.
            presence = null;
            return false;
        }
    }
}
