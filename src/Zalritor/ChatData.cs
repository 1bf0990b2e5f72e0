using System;

namespace Zalritor
{
	/// <summary>One getLobbyChat row as chat.php sends it; translated and isModAuthor are 0 or 1.</summary>
	[Serializable]
	public class ChatData
	{
		public int id;
		public string login;
		public string nickname;
		public string msg;
		public string msgEn;
		public string lang;
		public int ban;
		public int translated;
		public int isModAuthor;
	}
}
