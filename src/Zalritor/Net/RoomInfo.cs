namespace Zalritor.Net
{
    /// <summary>
    /// One entry of the lobby's room list: the room's id, occupancy and the properties it lists.
    /// </summary>
    public class RoomInfo
    {
        public string Name { get; set; }
        public int PlayerCount { get; set; }
        public int MaxPlayers { get; set; }
        public bool IsOpen { get; set; }
        public bool IsVisible { get; set; }
        public NetworkProperties CustomProperties { get; } = new NetworkProperties();
    }
}
