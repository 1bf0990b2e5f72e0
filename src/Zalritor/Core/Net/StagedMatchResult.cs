using System.Collections.Generic;
using System.Globalization;

namespace Zalritor.Core.Net {
	/// <summary>
	/// The room server's own result for the match ("matchResult" {matchId, xpDelta, ...}). Once
	/// staged, the next XP save names the match so the backend can apply the server's XP instead
	/// of the client's total.
	/// </summary>
	public static class StagedMatchResult {
		public static string MatchId { get; private set; }
		public static int XpDelta { get; private set; }
		public static bool HasStaged => !string.IsNullOrEmpty(MatchId);

		/// <summary>
		/// Stores matchId and xpDelta when both are present and well formed; otherwise leaves any
		/// staged result as it was and returns false. xpDelta may arrive as any whole number or
		/// its text.
		/// </summary>
		public static bool TryParseStore(Dictionary<string, object> dict) {
			if (dict == null) return false;
			object idValue, deltaValue;
			if (!dict.TryGetValue("matchId", out idValue) || !dict.TryGetValue("xpDelta", out deltaValue)) return false;
			string matchId = idValue == null ? "" : System.Convert.ToString(idValue, CultureInfo.InvariantCulture).Trim();
			if (matchId.Length == 0) return false;
			int delta;
			if (!TryReadWhole(deltaValue, out delta)) return false;
			MatchId = matchId;
			XpDelta = delta;
			return true;
		}

		/// <summary>
		/// Forgets the staged result once a save has carried it.
		/// </summary>
		public static void Clear() {
			MatchId = null;
			XpDelta = 0;
		}

		static bool TryReadWhole(object value, out int result) {
			result = 0;
			switch (value) {
				case int i: result = i; return true;
				case long l when l >= int.MinValue && l <= int.MaxValue: result = (int)l; return true;
				case double d when d == System.Math.Floor(d) && d >= int.MinValue && d <= int.MaxValue: result = (int)d; return true;
				case float f when f == System.Math.Floor(f) && f >= int.MinValue && f <= int.MaxValue: result = (int)f; return true;
				case string s: return int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
				default: return false;
			}
		}
	}
}
