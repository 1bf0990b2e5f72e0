using System;

namespace Zalritor.UI
{
    /// <summary>The portal-related parts of the lobby overlay's auth and ads state.</summary>
    public static class CrazyAuthOverlayState
    {
        /// <summary>The form text phpLogin shows when the server rejects the portal's sign-in token.</summary>
        public static bool IsJwtErrorFormText(string formText)
        {
            return !string.IsNullOrEmpty(formText)
                && formText.IndexOf("sign-in expired", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>{"ready":…,"username":…,"hasToken":…}.</summary>
        public static string BuildAuthCrazyJson(bool ready, string username, bool hasToken)
        {
            return "{\"ready\":" + (ready ? "true" : "false")
                + ",\"username\":" + SimpleJson.Quote(username ?? "")
                + ",\"hasToken\":" + (hasToken ? "true" : "false") + "}";
        }

        /// <summary>The portal's banner ad slot shows in the lobby only, never in a match.</summary>
        public static bool ShouldEnableBannerSlot(string phase, bool inLobby)
        {
            return phase == "lobby" && inLobby;
        }

        /// <summary>The rewarded-ad offer needs the portal's ads, a qualifying login and the lobby.</summary>
        public static bool ShouldShowOfferReward(bool portal, bool loginQualified, bool inLobby)
        {
            return portal && loginQualified && inLobby;
        }
    }
}
