namespace Zalritor {
	/// <summary>
	/// The portal a build is published to. None is a build served from the game's own site.
	/// </summary>
	public enum Publisher {
		None,
		CrazyGames
	}
}
