using System.Collections.Generic;
using Zalritor.UI;

namespace Zalritor.QA
{
    /// <summary>
    /// One row per garage tank with its requirements and lock state, as the garage page shows
    /// them. Rows are indexed from 0, like the settings arrays and the page's select-tank index.
    /// </summary>
    public static class GarageTankRows
    {
        /// <summary>A required level of this value marks a tank that is not out yet.</summary>
        public const int ComingSoonLevel = 999999;

        public sealed class Row
        {
            public int Index;
            public int ReqLevel;
            public int ReqRank;
            public bool Locked;
            public string LockMessage = "";
            public bool Selected;
        }

        /// <summary>
        /// A missing array or an index outside it means no requirement (0).
        /// </summary>
        public static int GetOrDefault(int[] values, int index)
        {
            return values != null && index >= 0 && index < values.Length ? values[index] : 0;
        }

        /// <summary>
        /// A tank is locked while the rank or level is below its requirement; the rank lock is
        /// reported first. A player without a login plays the demo, where tanks needing at most
        /// demoUnlockLevelLimit are open whatever the level. A classic bot may drive any tank
        /// except one not out yet.
        /// </summary>
        public static List<Row> Build(int carCount, int[] reqLevelCars, int[] reqRankCars, int demoUnlockLevelLimit,
            int curRank, int curLevel, string login, int chosenNum, bool classicBot)
        {
            var rows = new List<Row>(carCount > 0 ? carCount : 0);
            bool demo = string.IsNullOrEmpty(login);
            for (int i = 0; i < carCount; i++)
            {
                var row = new Row
                {
                    Index = i,
                    ReqLevel = GetOrDefault(reqLevelCars, i),
                    ReqRank = GetOrDefault(reqRankCars, i),
                    Selected = i == chosenNum
                };
                bool comingSoon = row.ReqLevel == ComingSoonLevel;
                bool rankLocked = !classicBot && curRank < row.ReqRank;
                bool levelMet = classicBot || curLevel >= row.ReqLevel || (demo && row.ReqLevel <= demoUnlockLevelLimit);
                row.Locked = comingSoon || rankLocked || !levelMet;
                if (comingSoon) { row.LockMessage = "Coming Soon!"; }
                else if (rankLocked) { row.LockMessage = "Locked Until Rank " + row.ReqRank; }
                else if (!levelMet) { row.LockMessage = "Locked Until Level " + row.ReqLevel; }
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Writes the rows as a JSON array of {index, reqLevel, reqRank, locked, lockMessage,
        /// selected} objects.
        /// </summary>
        public static string ToJsonArray(List<Row> rows)
        {
            return SimpleJson.ArrayOf(rows, (sb, row) =>
                sb.Append("{\"index\":").Append(row.Index)
                    .Append(",\"reqLevel\":").Append(row.ReqLevel)
                    .Append(",\"reqRank\":").Append(row.ReqRank)
                    .Append(",\"locked\":").Append(row.Locked ? "true" : "false")
                    .Append(",\"lockMessage\":").Append(SimpleJson.Quote(row.LockMessage ?? ""))
                    .Append(",\"selected\":").Append(row.Selected ? "true" : "false").Append('}'));
        }
    }
}
