using UnityEngine;

namespace Zalritor
{
	/// <summary>One lobby chat row, as SuperChat fills it from the chat backend.</summary>
	public class MsgBtn : MonoBehaviour
	{
		public int id;
		public string login;
		public string nickname;
		public string msgText;
		/// <summary>The English translation, "" when there is none.</summary>
		public string msgEn;
		public string lang;
		public bool translated;
		/// <summary>Written by a moderator.</summary>
		public bool isModAuthor;
		/// <summary>The author's ban state as the backend reports it (0 = not banned).</summary>
		public int ban;
	}
}
