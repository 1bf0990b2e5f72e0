namespace Zalritor
{
	/// <summary>
	/// The identity a player carries between the game's web domains, sent with the login form as
	/// "syncState". Only the portal account can be carried; without one the envelope is empty.
	/// </summary>
	public static class IdentityEnvelope
	{
		public static string Build ()
		{
			if (!CrazyIdentityForLogin.HasToken)
				return "";
			return "crazy:" + CrazyIdentityForLogin.GetCrazyUserIdForLoginForm ();
		}
	}
}
