/*
 * Gives unregistered players a room nickname by checking whether a name counts as unassigned
 * (blank, bare "Noob", an IP address or a guest-number name) and, if both candidates are
 * unassigned, making a random "Noob" name with a four-digit suffix.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Zalritor {
	/// <summary>
	/// Unregistered players need a short, stable room nickname — never raw IP or guest-42.
	/// </summary>
	public static class GuestNickname {
		public const int MinInclusive = 1000;
		public const int MaxInclusive = 9999;

		/// <summary>
		/// Matches names such as "guest42", "Guest_7" or "GUEST 3", with no other text around them.
		/// </summary>
		private static readonly Regex GuestFallback = new Regex(@"^guest[-_ ]?\d+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		private static readonly Regex IPv4 = new Regex(@"^(?:(?:25[0-5]|2[0-4]\d|[01]?\d\d?)\.){3}(?:25[0-5]|2[0-4]\d|[01]?\d\d?)$",
			RegexOptions.CultureInvariant);

		public static bool LooksLikeIp(string value) {
			if(string.IsNullOrWhiteSpace(value)) return false;
			string v = value.Trim();
			// Brackets are removed so bracketed IPv6 text such as "[::1]" is still recognised.
			if(v.Length >= 2 && v[0] == '[' && v[v.Length - 1] == ']') v = v.Substring(1, v.Length - 2);

			// Any dot means only a full IPv4 match counts, so "1.2.3" is not an IP.
			if(v.IndexOf('.') >= 0) return IPv4.IsMatch(v);
			if(v.IndexOf(':') < 0) return false;

			IPAddress address;
			return IPAddress.TryParse(v, out address) && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;
		}

		public static bool IsUnassigned(string nickname) {
			if(string.IsNullOrWhiteSpace(nickname)) return true;
			string v = nickname.Trim();
			// Only the bare word counts; a generated name like "Noob 1234" is treated as assigned,
			// so Resolve keeps it.
			if(string.Equals(v, "Noob", StringComparison.OrdinalIgnoreCase)) return true;
			if(LooksLikeIp(v)) return true;
			return GuestFallback.IsMatch(v);
		}

		/// <summary>Prefer the primary name, then the assigned one; otherwise allocate once.</summary>
		public static string Resolve(string primary, string assigned = null) {
			if(!IsUnassigned(primary)) return primary.Trim();
			if(!IsUnassigned(assigned)) return assigned.Trim();
			return Allocate();
		}

		public static string Allocate() {
			// Random.Range with ints excludes its upper bound, hence the +1 so 9999 can be drawn.
			return Format(UnityEngine.Random.Range(MinInclusive, MaxInclusive + 1));
		}

		public static string Format(int suffix) {
			// Out-of-range input is pulled into range: 42 becomes "Noob 1000".
			int clamped = Mathf.Clamp(suffix, MinInclusive, MaxInclusive);
			return "Noob " + clamped;
		}
	}
}
