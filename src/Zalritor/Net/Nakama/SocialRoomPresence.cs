namespace Zalritor.Net.Nakama
{
    /// <summary>
    /// The room a friend is in, as TryGetFriendRoom reports it.
    /// </summary>
    public sealed class SocialRoomPresence
    {
        public string RoomId;
        public string MapName;
    }
}
