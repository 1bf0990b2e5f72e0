using System.Collections;

namespace Zalritor.Net
{
    /// <summary>
    /// The room this client is in: its name (the server's room id), capacity, player count and
    /// shared custom properties.
    /// </summary>
    public class Room
    {
        public Room(string name, int maxPlayers)
        {
            Name = name;
            MaxPlayers = maxPlayers;
        }

        public string Name { get; set; }
        public int MaxPlayers { get; set; }
        public int PlayerCount { get; set; }
        public bool IsOpen { get; } = true;
        public NetworkProperties CustomProperties { get; } = new NetworkProperties();

        /// <summary>
        /// Merges the given properties into the local copy at once and asks the provider to
        /// publish them to everyone in the room.
        /// </summary>
        public void SetCustomProperties(NetworkProperties propertiesToSet)
        {
            if (propertiesToSet == null) return;
            if (!ReferenceEquals(propertiesToSet, CustomProperties))
                foreach (DictionaryEntry entry in propertiesToSet)
                    CustomProperties[entry.Key] = entry.Value;
            NetworkProvider.Current?.SetRoomProperties(propertiesToSet);
        }
    }
}
