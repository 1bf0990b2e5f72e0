using UnityEngine;

namespace Zalritor {
	/// <summary>
	/// First-run guidance, kept in PlayerPrefs: the training offer lasts until it is taken or
	/// skipped, and the controls legend until the first match is completed. The HUD diagnostics
	/// (ping) appear once the player has completed a match.
	/// </summary>
	public static class OnboardingState {
		public const string MatchesCompletedKey = "onboarding.matchesCompleted";
		public const string TrainingKey = "onboarding.training";
		const int TrainingCompleted = 1;
		const int TrainingSkipped = 2;

		static int MatchesCompleted => PlayerPrefs.GetInt(MatchesCompletedKey, 0);

		public static bool IsFirstSession => MatchesCompleted == 0;

		public static bool ShouldOfferTraining => IsFirstSession && PlayerPrefs.GetInt(TrainingKey, 0) == 0;

		public static bool ShouldShowControlsOverlay => MatchesCompleted == 0;

		public static bool ShouldShowHudDiagnostics => MatchesCompleted > 0;

		public static void MarkTrainingCompleted() {
			PlayerPrefs.SetInt(TrainingKey, TrainingCompleted);
			PlayerPrefs.Save();
		}

		public static void MarkTrainingSkipped() {
			PlayerPrefs.SetInt(TrainingKey, TrainingSkipped);
			PlayerPrefs.Save();
		}

		public static void RecordMatchCompleted() {
			PlayerPrefs.SetInt(MatchesCompletedKey, MatchesCompleted + 1);
			PlayerPrefs.Save();
		}
	}
}
