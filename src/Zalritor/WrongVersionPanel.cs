using UnityEngine;
using UnityEngine.UI;

namespace Zalritor
{
	/// <summary>
	/// The blocking panel shown when this build is older than the newest one: either "updating"
	/// while the updater takes over, or a manual download link with a Quit button.
	/// </summary>
	public class WrongVersionPanel : MonoBehaviour
	{
		public static WrongVersionPanel s;

		public GameObject panel;
		public Text txtInfo;
		public Button bDownload;
		public Button bQuit;

		/// <summary>The download link the panel offers; empty until shown.</summary>
		public string DownloadUrl { get; private set; } = "";

		void Awake ()
		{
			s = this;
			if (bDownload)
				bDownload.onClick.AddListener (OpenDownload);
			if (bQuit)
				bQuit.onClick.AddListener (Application.Quit);
		}

		/// <summary>The updater is taking over: no buttons, just the versions.</summary>
		public void HandleForcedUpdate (int thisVersion, int newestVersion, string url)
		{
			Show ("Updating to version " + newestVersion + "...\nYou are on version " + thisVersion
				+ ".\nThe game restarts when the update is installed.", url, false);
		}

		/// <summary>No updater: the player downloads the new build or quits.</summary>
		public void HandleWrongVersion (int thisVersion, int newestVersion, string url)
		{
			Show ("A required update is available.\nYou are on version " + thisVersion
				+ "\nPlease download version " + newestVersion + ".", url, true);
		}

		void Show (string message, string url, bool offerButtons)
		{
			DownloadUrl = url ?? "";
			if (panel)
				panel.SetActive (true);
			if (txtInfo)
				txtInfo.text = message;
			if (bDownload)
				bDownload.gameObject.SetActive (offerButtons && DownloadUrl.Length > 0);
			if (bQuit)
				bQuit.gameObject.SetActive (offerButtons);
		}

		void OpenDownload ()
		{
			if (DownloadUrl.Length > 0)
				Application.OpenURL (DownloadUrl);
		}
	}
}
