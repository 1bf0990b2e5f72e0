using System.Globalization;

namespace Zalritor.Core.Net {
	/// <summary>
	/// Reads the configuration reply ("config~region~newestBuild[~zipUrl[~sha256]]") and decides
	/// whether this build must update. Only the build fields are read; the encrypted part is left
	/// to the login flow.
	/// </summary>
	public static class VersionGate {
		public struct Result {
			public bool UpdateRequired;
			public int NewestVersion;
			public string DownloadUrl;
			public string Sha256;
		}

		/// <summary>
		/// A reply with fewer than three fields, or a newest build that is not a number, never
		/// requires an update. An update is required only when the newest build is above this one.
		/// </summary>
		public static Result Evaluate(int thisVersion, string body) {
			var result = new Result { NewestVersion = thisVersion, DownloadUrl = "", Sha256 = "" };
			if (string.IsNullOrEmpty(body)) return result;
			string[] parts = body.Trim().Split('~');
			int newest;
			if (parts.Length < 3 || !int.TryParse(parts[2].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out newest))
				return result;
			result.NewestVersion = newest;
			if (parts.Length >= 4) result.DownloadUrl = parts[3].Trim();
			if (parts.Length >= 5) result.Sha256 = parts[4].Trim();
			result.UpdateRequired = thisVersion < newest;
			return result;
		}
	}
}
