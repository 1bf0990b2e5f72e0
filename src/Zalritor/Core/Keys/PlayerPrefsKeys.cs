namespace Zalritor.Core.Keys {
	/// <summary>
	/// PlayerPrefs keys kept per login, so several accounts on one machine keep separate race
	/// progress.
	/// </summary>
	public static class PlayerPrefsKeys {
		public static string PerLoginRacesWon(string login) {
			return login + "-playerRacesWon";
		}

		public static string PerLoginLevelPhasesCompleted(string login, int levelNum) {
			return login + "-level" + levelNum + "-phasesCompleted";
		}

		public static string PerLoginLevelPrevPhaseSelected(string login, int levelNum) {
			return login + "-level" + levelNum + "-prevPhaseSelected";
		}

		public static string PerLoginNumberOfRacesDone(string login) {
			return login + "-numberOfRacesDone";
		}
	}
}
