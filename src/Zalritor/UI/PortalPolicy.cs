namespace Zalritor.UI
{
    /// <summary>Rules a publishing portal imposes on the lobby.</summary>
    public static class PortalPolicy
    {
        /// <summary>Portal builds carry no player chat: the portal manages its players' identities.</summary>
        public static bool ChatDisabled =>
            GameData.s != null && GameData.s.settings != null
            && GameData.s.settings.targetPublisher == Publisher.CrazyGames;
    }
}
