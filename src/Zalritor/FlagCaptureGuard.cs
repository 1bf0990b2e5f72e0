namespace Zalritor {
	/// <summary>
	/// Who may take and score a flag. A grab needs battle, a living grabber from the other team
	/// with empty hands, and a flag nobody carries; a capture needs battle and the capturer to be
	/// the flag's current carrier.
	/// </summary>
	public static class FlagCaptureGuard {
		/// <summary>
		/// The room's recorded carrier wins: a grab is allowed only while the room records nobody,
		/// or records this grabber (its network id as text).
		/// </summary>
		public static bool RoomAllowsFlagGrab(string roomFlagOwner, Player grabbingPlayer) {
			if (grabbingPlayer == null) return false;
			return string.IsNullOrEmpty(roomFlagOwner) || roomFlagOwner == grabbingPlayer.networkId.ToString();
		}

		public static bool CanGrabFlag(GameState gameState, PlayerEntity grabber, Flag flag) {
			if (gameState != GameState.Battle || grabber == null || flag == null || grabber.player == null) return false;
			if (!grabber.isAlive || grabber.flagAttached != null) return false;
			if (flag.isAttachedToPentity) return false;
			return grabber.player.teamName != flag.teamNameTxt;
		}

		public static bool CanScoreFlag(GameState gameState, PlayerEntity capturer, Flag flag) {
			if (gameState != GameState.Battle || capturer == null || flag == null || capturer.player == null) return false;
			return flag.isAttachedToPentity && flag.ownerPentity == capturer && capturer.player.teamName != flag.teamNameTxt;
		}
	}
}
