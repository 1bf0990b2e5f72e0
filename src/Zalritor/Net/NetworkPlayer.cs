using System.Collections;

namespace Zalritor.Net
{
    /// <summary>
    /// One player in the current room, as the room's roster describes it.
    /// </summary>
    public class NetworkPlayer
    {
        /// <summary>The room's actor number for this player (a field: QA tools read it by reflection).</summary>
        public int ActorId;
        public string NickName { get; set; } = "";
        public string UserId { get; set; } = "";
        public bool IsMasterClient { get; set; }
        public bool IsLocal { get; set; }
        public NetworkProperties CustomProperties { get; set; } = new NetworkProperties();

        public NetworkPlayer()
        {
        }

        public NetworkPlayer(int actorId, string nickname, bool isLocal)
        {
            ActorId = actorId;
            NickName = nickname;
            IsLocal = isLocal;
        }

        /// <summary>
        /// Merges the given properties into this player's copy at once, so code running right after
        /// sees them, and asks the provider to publish them to the room.
        /// </summary>
        public void SetCustomProperties(NetworkProperties propertiesToSet)
        {
            if (propertiesToSet == null) return;
            if (!ReferenceEquals(propertiesToSet, CustomProperties))
                foreach (DictionaryEntry entry in propertiesToSet)
                    CustomProperties[entry.Key] = entry.Value;
            NetworkProvider.Current?.SetPlayerProperties(ActorId, propertiesToSet);
        }
    }
}
