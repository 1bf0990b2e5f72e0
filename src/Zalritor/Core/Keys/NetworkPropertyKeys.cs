namespace Zalritor.Core.Keys {
	/// <summary>
	/// Room property keys built from a team name.
	/// </summary>
	public static class NetworkPropertyKeys {
		/// <summary>
		/// "red" gives "flagOwner_red": the network id (as a string) of the player carrying that
		/// team's flag, or "" when nobody does.
		/// </summary>
		public static string FlagOwner(string teamName) {
			return "flagOwner_" + teamName;
		}
	}
}
