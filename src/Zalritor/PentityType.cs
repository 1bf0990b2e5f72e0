namespace Zalritor {
	/// <summary>
	/// Kind of player entity. Jets spawn on their aircraft carrier instead of at the home base.
	/// </summary>
	public enum PentityType {
		Car,
		Soldier,
		Jet
	}
}
