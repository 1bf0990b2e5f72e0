namespace Zalritor
{
	/// <summary>
	/// The browser id a web build sends with the login form ("webId"): it lives in the hosting
	/// page's storage, so a player outside a web page has none.
	/// </summary>
	public static class WebIdForLogin
	{
		public static string Get ()
		{
			return null;
		}
	}
}
