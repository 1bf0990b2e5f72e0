using System;
using System.Collections.Generic;

namespace Zalritor.QA
{
    /// <summary>
    /// Picks a room to join from the listed rooms. Rooms without an id, the player's own room and
    /// rooms whose level band admits no level are skipped; of the rest, the fullest room wins and
    /// ties go to the one listed first.
    /// </summary>
    public static class RoomListSelector
    {
        public const string RefusalNoRooms = "no-rooms-listed";
        public const string RefusalNoEligible = "no-eligible-room";

        public sealed class Candidate
        {
            public string roomId;
            public string mapName;
            public int minLevel;
            /// <summary>-1 means the room has no upper level bound.</summary>
            public int maxLevel = -1;
            public int playerCount;
        }

        public static bool TrySelect(List<Candidate> candidates, string ownRoom, out Candidate chosen, out string refusal)
        {
            return Select(candidates, ownRoom, null, out chosen, out refusal);
        }

        /// <summary>
        /// Rooms on the saved map come first; when none is eligible, any eligible room is taken.
        /// </summary>
        public static bool TrySelectQuickJoin(List<Candidate> candidates, string savedMapName, out Candidate chosen, out string refusal)
        {
            if (!string.IsNullOrEmpty(savedMapName)
                && Select(candidates, null, savedMapName, out chosen, out refusal))
            {
                return true;
            }
            return Select(candidates, null, null, out chosen, out refusal);
        }

        private static bool Select(List<Candidate> candidates, string ownRoom, string mapName, out Candidate chosen, out string refusal)
        {
            chosen = null;
            if (candidates == null || candidates.Count == 0)
            {
                refusal = RefusalNoRooms;
                return false;
            }
            foreach (Candidate candidate in candidates)
            {
                if (candidate == null || string.IsNullOrEmpty(candidate.roomId)) { continue; }
                if (string.Equals(candidate.roomId, ownRoom, StringComparison.Ordinal)) { continue; }
                if (candidate.maxLevel != -1 && candidate.maxLevel < candidate.minLevel) { continue; }
                if (mapName != null && !string.Equals(candidate.mapName, mapName, StringComparison.Ordinal)) { continue; }
                if (chosen == null || candidate.playerCount > chosen.playerCount) { chosen = candidate; }
            }
            refusal = chosen == null ? RefusalNoEligible : null;
            return chosen != null;
        }
    }
}
