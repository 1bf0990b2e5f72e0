/*
 * Holds match-leave timing limits; KeepWaitingForSave is true only while saving and under 12
 * seconds waited.
 */
namespace Zalritor {
	public static class MatchLeavePolicy {
		public const float LostFocusTimeoutSeconds = 120f;
		public const float LeaveFlushSeconds = 0.45f;
		public const float SaveFlushTimeoutSeconds = 12f;
		public const int SaveRequestTimeoutSeconds = 10;

		public static bool KeepWaitingForSave(bool savingData, float waitedSeconds) {
			return savingData && waitedSeconds < SaveFlushTimeoutSeconds;
		}
	}
}
