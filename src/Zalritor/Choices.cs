namespace Zalritor {
	/// <summary>
	/// What the player chose in the lobby for the next room.
	/// </summary>
	[System.Serializable]
	public class Choices {
		public bool isHost;
		public string chosenRoomName = "";
		public MapInfo chosenMap;
		public bool chosePrivateRoom;
		public int chosenRoomMinLevel;
		/// <summary>
		/// -1 means no maximum level.
		/// </summary>
		public int chosenRoomMaxLevel = -1;
	}
}
