using System;
using System.Collections.Generic;

namespace Zalritor.UI
{
    /// <summary>Counts the player's friends among a room's advertised nicknames.</summary>
    public static class LobbyRoomMates
    {
        /// <summary>The friends' nicknames, compared case-insensitively.</summary>
        public static HashSet<string> BuildFriendSet(List<LobbyFriendRows.Row> friends)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (friends == null) { return set; }
            foreach (var friend in friends)
            {
                if (!string.IsNullOrWhiteSpace(friend.Nickname)) { set.Add(friend.Nickname.Trim()); }
            }
            return set;
        }

        /// <summary>"a,b,c" with friends {B} gives 1; names are trimmed and blanks skipped.</summary>
        public static int CountFromCsv(string csv, HashSet<string> friendNicks)
        {
            if (string.IsNullOrEmpty(csv) || friendNicks == null || friendNicks.Count == 0) { return 0; }
            int count = 0;
            foreach (var part in csv.Split(','))
            {
                var name = part.Trim();
                if (name.Length > 0 && friendNicks.Contains(name)) { count++; }
            }
            return count;
        }
    }
}
