namespace Zalritor {
	/// <summary>
	/// ToString().ToLower() gives the team names used in properties: "red" and "blue".
	/// </summary>
	public enum TeamName {
		Red,
		Blue
	}
}
