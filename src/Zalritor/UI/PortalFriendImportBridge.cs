using System;
using System.Collections.Generic;
using Zalritor.Net.Nakama;

namespace Zalritor.UI
{
    /// <summary>
    /// Keeps friends the player removed or blocked from coming back through the portal's friend
    /// import: their ids and names are handed to the social provider as suppressed. A player who
    /// is not signed in to a portal imports no friends.
    /// </summary>
    public static class PortalFriendImportBridge
    {
        private static readonly HashSet<string> Suppressed = new HashSet<string>(StringComparer.Ordinal);

        public static void Suppress(string userId, string name)
        {
            var added = false;
            if (!string.IsNullOrWhiteSpace(userId)) { added |= Suppressed.Add(userId.Trim()); }
            if (!string.IsNullOrWhiteSpace(name)) { added |= Suppressed.Add(name.Trim()); }
            if (!added) { return; }
            SocialProvider.Current.SyncImportedFriends(Array.Empty<string>(), new List<string>(Suppressed));
        }
    }
}
