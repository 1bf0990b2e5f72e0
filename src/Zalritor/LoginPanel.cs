using UnityEngine;
using UnityEngine.UI;

namespace Zalritor
{
	/// <summary>
	/// The combined sign-in / new-account panel phpLogin drives: its form fields, the info text
	/// and the lock shown while a request runs. The mode picks which fields show.
	/// </summary>
	public class LoginPanel : MonoBehaviour
	{
		public enum LoginPanelMode
		{
			Login,
			NewAccount,
			Connecting
		}

		public static LoginPanel s;

		public Text txtInfo;
		public InputField inputLogin;
		public InputField inputPass;
		public InputField inputNickname;
		public GameObject lockFormsObj;
		/// <summary>Shown only while signing in (e.g. the "Play as guest" and "New account" buttons).</summary>
		public GameObject loginOnlyObj;
		/// <summary>Shown only in the new-account form (e.g. its "Create" and "Cancel" buttons).</summary>
		public GameObject newAccountOnlyObj;

		void Awake ()
		{
			s = this;
		}

		/// <summary>
		/// Login shows login and password; NewAccount adds the nickname; Connecting hides the
		/// fields and keeps only the info text.
		/// </summary>
		public void SetMode (LoginPanelMode mode)
		{
			bool fields = mode != LoginPanelMode.Connecting;
			Show (inputLogin, fields);
			Show (inputPass, fields);
			Show (inputNickname, mode == LoginPanelMode.NewAccount);
			if (loginOnlyObj)
				loginOnlyObj.SetActive (mode == LoginPanelMode.Login);
			if (newAccountOnlyObj)
				newAccountOnlyObj.SetActive (mode == LoginPanelMode.NewAccount);
		}

		static void Show (InputField field, bool visible)
		{
			if (field && field.gameObject.activeSelf != visible)
				field.gameObject.SetActive (visible);
		}
	}
}
