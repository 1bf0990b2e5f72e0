namespace Zalritor {
	/// <summary>
	/// Match phase. Stored in the room as an int (curGameState), so None must stay 0.
	/// </summary>
	public enum GameState {
		None = 0,
		Countdown,
		Battle,
		Results,
		Racing,
		FlagCaptured,
		GoalWon,
		notInGame
	}
}
