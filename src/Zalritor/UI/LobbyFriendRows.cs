using System;
using System.Collections.Generic;
using Zalritor.Net.Nakama;
using Zalritor.UI.Chat;

namespace Zalritor.UI
{
    /// <summary>The friends list shown in the lobby, with the staff accounts pinned into it.</summary>
    public static class LobbyFriendRows
    {
        public struct Row
        {
            public string UserId;
            public string Nickname;
            public string Status;
            public bool Offline;
        }

        /// <summary>
        /// Adds a row for each staff account the list lacks (matched by user id or nickname),
        /// except the player's own. Their presence is unknown here, so they list as offline.
        /// </summary>
        public static List<Row> MergePinnedStaff(List<Row> rows, string ownLogin)
        {
            var merged = rows != null ? new List<Row>(rows) : new List<Row>();
            foreach (var staff in ChatCore.AdminLogins)
            {
                if (string.Equals(staff, ownLogin, StringComparison.OrdinalIgnoreCase)) { continue; }
                var present = false;
                foreach (var row in merged)
                {
                    if (string.Equals(row.UserId, staff, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(row.Nickname, staff, StringComparison.OrdinalIgnoreCase))
                    {
                        present = true;
                        break;
                    }
                }
                if (present) { continue; }
                merged.Add(new Row
                {
                    UserId = staff,
                    Nickname = staff,
                    Status = SocialFriendStatus.Offline,
                    Offline = true,
                });
            }
            return merged;
        }

        /// <summary>[{"userId","nickname","status","offline"}].</summary>
        public static string ToJsonArray(List<Row> rows)
        {
            return SimpleJson.ArrayOf(rows, (sb, row) =>
                sb.Append("{\"userId\":").Append(SimpleJson.Quote(row.UserId ?? ""))
                    .Append(",\"nickname\":").Append(SimpleJson.Quote(row.Nickname ?? ""))
                    .Append(",\"status\":").Append(SimpleJson.Quote(row.Status ?? (row.Offline ? SocialFriendStatus.Offline : SocialFriendStatus.Online)))
                    .Append(",\"offline\":").Append(row.Offline ? "true" : "false")
                    .Append('}'));
        }

        /// <summary>What the friends card says when the list is empty, by social provider.</summary>
        public static string DefaultEmptyMessage(string providerId)
        {
            switch (providerId)
            {
                case "noop":
                case "unknown":
                case null:
                case "":
                    return "Friends are not available right now.";
                default:
                    return "No friends yet. Add players from the lobby.";
            }
        }
    }
}
