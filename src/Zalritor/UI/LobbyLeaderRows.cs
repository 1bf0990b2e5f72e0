using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Zalritor.UI
{
    /// <summary>
    /// The leader board from getLeaders.php: entries "name,xp,flag", ranked by their position in
    /// the server's list.
    /// </summary>
    public static class LobbyLeaderRows
    {
        public const int MaxRows = 199;

        public struct Row
        {
            public int Rank;
            public string Nickname;
            public string Flag;
            /// <summary>The shown XP: raw XP times the XP coefficient, floored.</summary>
            public int Xp;
            public string XpText;
            /// <summary>From the raw XP, as Game.calcLevel computes it.</summary>
            public int Level;
        }

        /// <summary>
        /// Rank counts every entry of the list, so a malformed entry keeps its place. Entries without
        /// a name and a numeric XP are skipped, a missing flag is empty, and entries past
        /// MaxRows are dropped. "Bob,1001,US" with coefficient 1.5 gives XP 1501 ("1,501").
        /// </summary>
        public static List<Row> Parse(string[] leaders, float xpCoef, float levelDivider)
        {
            var rows = new List<Row>();
            if (leaders == null) { return rows; }
            var divider = levelDivider > 0f ? levelDivider : 50f;
            for (int i = 0; i < leaders.Length && i < MaxRows; i++)
            {
                var parts = (leaders[i] ?? "").Split(',');
                if (parts.Length < 2 || parts[0].Length == 0) { continue; }
                if (!int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var rawXp)) { continue; }
                var shownXp = Mathf.FloorToInt(xpCoef * rawXp);
                rows.Add(new Row
                {
                    Rank = i + 1,
                    Nickname = parts[0],
                    Flag = parts.Length > 2 ? parts[2].Trim() : "",
                    Xp = shownXp,
                    XpText = shownXp.ToString("N0", CultureInfo.InvariantCulture),
                    Level = Mathf.FloorToInt(Mathf.Sqrt(Mathf.Max(0, rawXp) / divider)) + 1,
                });
            }
            return rows;
        }

        /// <summary>[{"rank","nickname","flag","xp","xpText","level"}].</summary>
        public static string ToJsonArray(List<Row> rows)
        {
            return SimpleJson.ArrayOf(rows, (sb, row) =>
                sb.Append("{\"rank\":").Append(row.Rank)
                    .Append(",\"nickname\":").Append(SimpleJson.Quote(row.Nickname ?? ""))
                    .Append(",\"flag\":").Append(SimpleJson.Quote(row.Flag ?? ""))
                    .Append(",\"xp\":").Append(row.Xp)
                    .Append(",\"xpText\":").Append(SimpleJson.Quote(row.XpText ?? ""))
                    .Append(",\"level\":").Append(row.Level)
                    .Append('}'));
        }
    }
}
