/*
 * Plain data holders for a friends list, the outcome of a social action and a received room
 * invite, plus the string status values for a friend with a helper that picks one from flags.
 */
using System.Collections.Generic;

namespace Zalritor.Net.Nakama
{
    public sealed class SocialFriendEntry
    {
        public string UserId;
        public string Nickname;
        /// <summary>
        /// Starts as the offline status string, and nothing here keeps it in step with the separate
        /// Offline flag.
        /// </summary>
        public string Status = SocialFriendStatus.Offline;
        public bool Offline;
    }

    public sealed class SocialFriendsSnapshot
    {
        public bool Loaded;
        public string EmptyMessage;
        public string Error;
        /// <summary>
        /// Defaults to "noop", the same id the no-op provider reports.
        /// </summary>
        public string ProviderId = "noop";
        public List<SocialFriendEntry> Friends = new List<SocialFriendEntry>();
    }

    public sealed class SocialActionResult
    {
        public bool Ok;
        public string Message;
        public string Error;
    }

    public sealed class SocialRoomInvite
    {
        public string FromUserId;
        public string FromNickname;
        public string RoomId;
        public string MapName;
        public string TeamName;
    }

    public static class SocialFriendStatus
    {
        public const string Online = "online";
        public const string Offline = "offline";
        public const string InGame = "in-game";
        public const string Live = "live";

        /// <summary>
        /// Checks live first, then inGame, then online. For example, FromOnlineFlag(false, inGame:
        /// true) returns "in-game" even though online is false, and passing both inGame and live
        /// returns "live".
        /// </summary>
        public static string FromOnlineFlag(bool online, bool inGame = false, bool live = false)
        {
            if (live)
                return Live;
            if (inGame)
                return InGame;
            return online ? Online : Offline;
        }
    }
}
