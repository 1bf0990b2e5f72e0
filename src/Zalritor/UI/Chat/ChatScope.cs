namespace Zalritor.UI.Chat
{
    /// <summary>
    /// Where a chat line belongs: the lobby channel, or the channel of the room the player sits in.
    /// Sent with each chat request as "context" and "room".
    /// </summary>
    public static class ChatScope
    {
        public const string Lobby = "lobby";
        public const string Room = "room";

        public static string ContextFor(bool inRoom)
        {
            return inRoom ? Room : Lobby;
        }

        /// <summary>The room name inside a room; empty in the lobby.</summary>
        public static string RoomFor(bool inRoom, string roomName)
        {
            return inRoom ? (roomName ?? "") : "";
        }
    }
}
