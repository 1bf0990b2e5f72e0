// Stands in for the portal SDK's player account: outside the portal's web page nobody is signed in, so there is no user, token or picture, and the sign-in prompt cannot open.
using System;

namespace CrazyGames
{
    public static class PortalUser
    {
        public static bool IsSignedIn => false;

        public static string UserId => null;

        public static string Username => null;

        public static string Token => null;

        public static string ProfilePictureUrl => null;

        /// <summary>Answers through done with an error: the portal's sign-in prompt needs its web page.</summary>
        public static void ShowAuthPrompt(Action<string> done)
        {
            done?.Invoke("Portal sign-in is only available on the portal's page.");
        }
    }
}
