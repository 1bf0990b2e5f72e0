using System.Collections.Generic;
using System.Globalization;
using Zalritor.Net;

namespace Zalritor {
	/// <summary>
	/// Room identities: the short display id shown on room cards ("displayId"), and the wire id
	/// used to join (the room's name).
	/// </summary>
	public static class RoomIdGenerator {
		public const int MinDisplayId = 100;
		public const int MaxDisplayId = 999;

		/// <summary>
		/// A display id arrives as whatever number type the room's properties were decoded to, or
		/// as text. Anything that is not a positive whole number gives null.
		/// </summary>
		public static int? CoerceDisplayId(object value) {
			long whole;
			switch (value) {
				case int i: whole = i; break;
				case long l: whole = l; break;
				case short sh: whole = sh; break;
				case byte b: whole = b; break;
				case double d when d == System.Math.Floor(d) && d < long.MaxValue && d > long.MinValue: whole = (long)d; break;
				case float f when f == System.Math.Floor(f) && f < long.MaxValue && f > long.MinValue: whole = (long)f; break;
				case string s when long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed): whole = parsed; break;
				default: return null;
			}
			if (whole <= 0 || whole > int.MaxValue) return null;
			return (int)whole;
		}

		/// <summary>
		/// A random id in 100..999 that no listed room uses. When every one is taken, the id after
		/// the highest one in use.
		/// </summary>
		public static int PickDisplayId(HashSet<int> knownDisplayIds) {
			if (knownDisplayIds == null || knownDisplayIds.Count == 0)
				return UnityEngine.Random.Range(MinDisplayId, MaxDisplayId + 1);
			var free = new List<int>();
			for (int id = MinDisplayId; id <= MaxDisplayId; id++) {
				if (!knownDisplayIds.Contains(id)) free.Add(id);
			}
			if (free.Count > 0) return free[UnityEngine.Random.Range(0, free.Count)];
			int highest = MaxDisplayId;
			foreach (int id in knownDisplayIds) {
				if (id > highest) highest = id;
			}
			return highest + 1;
		}

		/// <summary>
		/// The id a join request names: the room's name, never null.
		/// </summary>
		public static string ResolveJoinId(RoomInfo room) {
			return room == null || room.Name == null ? "" : room.Name.Trim();
		}

		public static string ResolveJoinId(Room room) {
			return room == null || room.Name == null ? "" : room.Name.Trim();
		}

		/// <summary>
		/// The listed room's map wins over the map a request carries; the request's map is only
		/// used when the listing has none. usedAuthoritativeMap tells that a different request map
		/// was set aside.
		/// </summary>
		public static string ResolveAuthoritativeMap(string listedMap, string requestedMap, out bool usedAuthoritativeMap) {
			string listed = (listedMap ?? "").Trim();
			string requested = (requestedMap ?? "").Trim();
			if (listed.Length == 0) {
				usedAuthoritativeMap = false;
				return requested;
			}
			usedAuthoritativeMap = requested.Length > 0 && requested != listed;
			return listed;
		}
	}
}
