using UnityEngine;
using UnityEngine.UI;
using Zalritor.MapContent;

namespace Zalritor
{
	/// <summary>
	/// The lobby scene's legacy canvas: the splash (login) panel, the lobby panels MainMenu fills,
	/// the player's stats line and the streamed-map download row. The latest one to wake is Current.
	/// </summary>
	public class LegacyLobbyView : MonoBehaviour
	{
		public static LegacyLobbyView Current;

		[Header ("Screens")]
		public GameObject splashPanel;
		public GameObject lobbyPanel;
		public Button bBack;

		[Header ("Lobby panels")]
		public GameObject panel_RoomListing;
		public GameObject panel_leaders;
		public GameObject panel_news;
		public GameObject panel_createRoom;
		public GameObject loadingObj;

		[Header ("Rows")]
		public GameObject leaderBtnPrefab;
		public GameObject roomBtnPrefab;
		public Transform leaderBtnsParentTF;
		public Transform roomBtnsParentTF;

		[Header ("Texts")]
		public Text playersRoomsTxt;
		public Text newsText;
		public Text tLobbyNicknames;
		public Text tPlayerStats;

		[Header ("Map download")]
		public GameObject panel_mapDownload;
		public Text tMapDownload;
		public Button bMapDownloadRetry;
		public Button bMapDownloadCancel;

		void Awake ()
		{
			Current = this;
		}

		void Start ()
		{
			if (phpLogin.logged) {
				updateUI ();
				showLobby ();
			} else
				init ();
		}

		void OnDestroy ()
		{
			if (Current == this)
				Current = null;
		}

		/// <summary>Back to the splash: lobby panels closed, loading hidden (start and logout).</summary>
		public void init ()
		{
			SetActive (splashPanel, true);
			SetActive (lobbyPanel, false);
			SetActive (panel_RoomListing, false);
			SetActive (panel_leaders, false);
			SetActive (panel_news, false);
			SetActive (panel_createRoom, false);
			SetActive (loadingObj, false);
			if (tPlayerStats)
				tPlayerStats.text = "";
		}

		/// <summary>Swaps the splash for the lobby once the player is logged in.</summary>
		public void showLobby ()
		{
			SetActive (splashPanel, false);
			SetActive (lobbyPanel, true);
			SetActive (loadingObj, false);
		}

		/// <summary>"Bob  Lv 12  XP 3,400 / 4,050  $375  Rank 18" from phpLogin's figures.</summary>
		public void updateUI ()
		{
			if (!tPlayerStats)
				return;
			tPlayerStats.text = phpLogin.formNickname + "  Lv " + phpLogin.curLevel
				+ "  XP " + phpLogin.xp.ToString ("N0") + " / " + (phpLogin.xp + phpLogin.xpNeeded).ToString ("N0")
				+ "  $" + phpLogin.curMotorBucks.ToString ("N0")
				+ (phpLogin.curRank > 0 ? "  Rank " + phpLogin.curRank : "");
		}

		/// <summary>
		/// Shows the download row while a map downloads ("Downloading Bayou 45%") or after a failure
		/// ("Could not download Bayou: reason"), with Retry only when the failure can be retried.
		/// </summary>
		public void ShowMapDownload (MapDownloadState state)
		{
			bool downloading = state != null && state.Phase == MapDownloadPhase.Downloading;
			bool failed = state != null && state.Phase == MapDownloadPhase.Failed;
			SetActive (panel_mapDownload, downloading || failed);
			if (tMapDownload) {
				if (downloading)
					tMapDownload.text = "Downloading " + state.MapName + " " + Mathf.FloorToInt (state.Progress * 100f) + "%";
				else if (failed)
					tMapDownload.text = "Could not download " + state.MapName + ": " + state.Reason;
				else
					tMapDownload.text = "";
			}
			if (bMapDownloadRetry)
				bMapDownloadRetry.gameObject.SetActive (failed && state.CanRetry);
			if (bMapDownloadCancel)
				bMapDownloadCancel.gameObject.SetActive (downloading || failed);
		}

		static void SetActive (GameObject go, bool active)
		{
			if (go && go.activeSelf != active)
				go.SetActive (active);
		}
	}
}
