using System;
using System.Globalization;
using Zalritor.Net;

namespace Zalritor.UI
{
    /// <summary>The round results table, one row per player as GameManager ranks them.</summary>
    public static class ResultsRows
    {
        private static readonly string[] Keys =
        {
            "playerId", "rank", "name", "flags", "kills", "deaths", "goals",
            "xp", "xpEarned", "total", "level", "teamName", "isClient",
        };

        /// <summary>
        /// [{"playerId","rank","name","flags","kills","deaths","goals","xp","xpEarned","total",
        /// "level","teamName","isClient"}]: each value keeps its kind (numbers, strings, booleans;
        /// a missing value is null). Null rows are skipped; a null table gives [].
        /// </summary>
        public static string ToJsonArray(NetworkProperties[] rows)
        {
            return SimpleJson.ArrayOf(rows, (sb, row) =>
            {
                sb.Append('{');
                for (int k = 0; k < Keys.Length; k++)
                {
                    if (k > 0) { sb.Append(','); }
                    sb.Append(SimpleJson.Quote(Keys[k])).Append(':').Append(ValueJson(row[Keys[k]]));
                }
                sb.Append('}');
            });
        }

        private static string ValueJson(object value)
        {
            switch (value)
            {
                case null: return "null";
                case bool b: return b ? "true" : "false";
                case string s: return SimpleJson.Quote(s);
                case float f: return float.IsNaN(f) || float.IsInfinity(f) ? "null" : f.ToString("R", CultureInfo.InvariantCulture);
                case double d: return double.IsNaN(d) || double.IsInfinity(d) ? "null" : d.ToString("R", CultureInfo.InvariantCulture);
                case IConvertible c when value is int || value is long || value is short || value is byte || value is uint || value is ulong || value is ushort || value is sbyte:
                    return c.ToString(CultureInfo.InvariantCulture);
                default: return SimpleJson.Quote(value.ToString());
            }
        }
    }
}
