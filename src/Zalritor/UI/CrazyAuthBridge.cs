using System;
using CrazyGames;

namespace Zalritor.UI
{
    /// <summary>Opens the portal's sign-in prompt for the lobby's portal login button.</summary>
    public static class CrazyAuthBridge
    {
        /// <summary>
        /// Asks the portal to sign the player in; done gets the message to show on the form (the
        /// portal's error, or "" when the prompt succeeded and the login proceeds).
        /// </summary>
        public static void RequestShowAuthPrompt(Action<string> done)
        {
            PortalUser.ShowAuthPrompt(error =>
            {
                if (string.IsNullOrEmpty(error) && CrazyIdentityForLogin.HasToken && phpLogin.s != null)
                {
                    phpLogin.s.startPortalLogin(CrazyIdentityForLogin.Username);
                }
                done?.Invoke(error ?? "");
            });
        }
    }
}
