using CrazyGames;

namespace Zalritor
{
	/// <summary>
	/// The portal account the login form may carry (playerLogin.php's crazyUserId and
	/// crazyUserToken). Read from the portal SDK; empty when nobody is signed in to the portal.
	/// </summary>
	public static class CrazyIdentityForLogin
	{
		public static bool IsAuthenticated => PortalUser.IsSignedIn;

		public static bool HasToken => IsAuthenticated && !string.IsNullOrEmpty (PortalUser.Token);

		public static string Username => IsAuthenticated ? PortalUser.Username ?? "" : "";

		public static string ProfilePictureUrl => IsAuthenticated ? PortalUser.ProfilePictureUrl : null;

		public static string GetCrazyUserIdForLoginForm ()
		{
			return HasToken ? PortalUser.UserId ?? "" : "";
		}

		public static string GetCrazyUserTokenForLoginForm ()
		{
			return HasToken ? PortalUser.Token : "";
		}
	}
}
