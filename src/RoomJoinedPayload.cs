/// <summary>
/// The room a page may invite friends into: its name and whether it has a free, open seat.
/// </summary>
[System.Serializable]
public class RoomJoinedPayload {
	public string roomName;
	public bool isJoinable;
}
