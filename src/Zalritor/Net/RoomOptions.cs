namespace Zalritor.Net
{
    /// <summary>
    /// What a host asks for when creating a room: capacity, the room's starting properties and the
    /// keys meant for the lobby list.
    /// </summary>
    public class RoomOptions
    {
        public byte MaxPlayers { get; set; }
        public NetworkProperties CustomRoomProperties { get; set; }
        public string[] CustomRoomPropertiesForLobby { get; set; }
    }
}
