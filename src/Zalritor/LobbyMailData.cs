using System;

namespace Zalritor
{
	/// <summary>One getLobbyMail row as chat.php sends it.</summary>
	[Serializable]
	public class LobbyMailData
	{
		public string id;
		public string fromLogin;
		public string fromNickname;
		public string msg;
		public string created;
	}
}
