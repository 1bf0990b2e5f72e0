/*
 * Runs the login flow and holds the player's session state for the lobby. Awake builds the PHP
 * endpoint URLs from the game settings and gives the Colyseus adapter a callback that reads the
 * player's identity. Start then fetches the encrypted multiplayer configuration, decrypts and
 * applies it, and checks the build number before init shows the login panel or a forced update
 * takes over. Each frame, Update copies the panel inputs into the static form fields, while
 * FixedUpdate keeps the network session connecting and reports disconnect causes. Login posts the
 * form to playerLogin.php and parses the JSON reply into stats, and static helpers derive level,
 * bucks and per-car upgrades from XP and PlayerPrefs.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using System;
using System.Security.Cryptography;
using System.Text;
using Zalritor.Net;
using Zalritor.Net.Colyseus;
using Zalritor.Net.Nakama;
using Zalritor.Core;
using Zalritor.Core.Net;
using Zalritor.UI;
using UnityEngine.Events;
using Zalritor.QA;
using SOA;
using System.Linq;
namespace Zalritor
{
	public class phpLogin : MonoBehaviour
	{
		/// <summary>
		/// Base URL for every PHP request, rebuilt by updateURLpaths in Awake and in logout; the
		/// URL_ fields below are built from it and only change when updateURLpaths runs again.
		/// </summary>
		public static string phpPath;
		public static string phpChatPath;
		public static string URL_reportPlayer;
		public static string URL_analyzePlayer;
		public static string URL_networkConfiguration;
		public static string URL_playerUpdate;
		public static string URL_getLeaders;
		public static string URL_getRank;
		public static string URL_playerSetCountryCode;
		public static string phpChat;
		/// <summary>
		/// Download URL taken from the fourth '~' field of the configuration reply; left unchanged
		/// when that field is absent.
		/// </summary>
		public static string fullGameURL;
		/// <summary>
		/// Counts FixedUpdate ticks spent unconnected once configuration is loaded; reset to zero
		/// whenever the session is connected or no configuration is present.
		/// </summary>
		int connectAttemptCount;

		/// <summary>
		/// Set while Update sees no connection, so that the welcome text is restored exactly once,
		/// on the first connected frame.
		/// </summary>
		bool waitingForNetworkConnect;
		/// <summary>
		/// Lobby view found in Awake; it may be null, so every use here is guarded.
		/// </summary>
		public static LegacyLobbyView splashUI;

		// Static variables are only introduced ONCE, and are shared with all instances
		public static phpLogin s;
		/// <summary>
		/// Raised by becomeLogged after the lobby UI has been refreshed.
		/// </summary>
		public UnityEvent OnBecameLogged = new UnityEvent();
		/// <summary>
		/// Static, and raised only by the logged setter when the flag goes from true to false.
		/// </summary>
		public static UnityEvent OnLoggedOut = new UnityEvent();

		/// <summary>
		/// Backing field for logged; write through the property so the logged-out event and
		/// NetworkStatus stay in step with it.
		/// </summary>
		static bool _logged;
		public static bool logged
		{
			get
			{
				return _logged;
			}
			private set
			{
				// Fire the logged-out event only when going from logged-in to logged-out.
				if (!value && _logged)
					OnLoggedOut.Invoke();
				_logged = value;
				// Runs on every assignment, including repeats of the same value, so setting false
				// while already logged out still publishes Offline.
				NetworkStatus.curStatus = _logged ? NetStatus.Connected : NetStatus.Offline;
			}
		}
		// Registered account = logged in under a real display login (not a guest/generated name)
		public static bool IsRegisteredAccount =>
			logged && !isGuest && string.IsNullOrEmpty (loggedWithIP)
			&& !string.IsNullOrEmpty (formLogin) && !GuestNickname.LooksLikeIp (formLogin);
		public static bool isAdmin => false;
		/// <summary>
		/// Guest identity returned by the server in the ip field; empty means no guest session, and
		/// rank and country-code requests send it in place of formLogin when it is set.
		/// </summary>
		public static string loggedWithIP = "";
		public static bool isGuest;
		public static bool lockForms;
		public static int curXP;
		public static int initXP;
		/// <summary>
		/// XP value seen by the last updateXPstats call; -1 makes the next multiplayer call request
		/// the rank even when XP is zero.
		/// </summary>
		public static int updateXPstats_prevXP = -1;
		public static bool chatBanned;
		/// <summary>
		/// Keys and tokens copied from the login reply; all are cleared at the start of every
		/// readSavedPlayerData, and socialAuthToken is cleared again on logout.
		/// </summary>
		public static string scoreKey = "", socialAuthToken = "";
		public static int scoreKeyExp, socialAuthTokenExp;
		public static string formLogin = "";
		public static string formNickname = "";
		public static string formPassword = "";
		public static string savedLogin = "";
		/// <summary>
		/// Sent to the server with every login. Update syncs the inputs only for "login" and
		/// "newAccount", Login skips its three-second throttle for "newAccount", and the portal
		/// flow sets "portalAccount".
		/// </summary>
		public string guiMode = "login";
		public static int curLevel;
		public static int curRank;
		public static int curKills;
		public static int curFlagsCaptured;
		public static int curDeaths;
		public static int xp;
		public static int xpNeeded;
		public static int curMotorBucks;
		public static int totalMotorBucks;
		public static int playerIDnum;
		/// <summary>
		/// A non-empty value makes FixedUpdate start LogDisconnect; the value is cleared only after
		/// a successful post, so a failed post is retried.
		/// </summary>
		public static string disconnectCause = "";
		private Game g {
			get {
				return Game.s;
			}
		}
		public string AssignedNickname => assignNickname;
		/// <summary>
		/// Accumulates over logins and is never cleared here; readSavedPlayerData adds only
		/// non-empty names that are not already present.
		/// </summary>
		public static List<string> blockedLogins = new List<string> ();

		[System.NonSerialized]
		public PlayerLoginData playerLoginData;
		/// <summary>
		/// Becomes true only after the configuration is accepted and the build is current;
		/// FixedUpdate starts connection attempts only after that.
		/// </summary>
		private bool hasNetworkConfiguration = false;

		/// <summary>
		/// Builds the full PHP-service path: https://{host}/{phpRoot}/{title}/{phpFolder}/ .
		/// <paramref name="phpRoot"/> is the backend folder under Apache (default "g"), independent of the display title/branding.
		/// Any empty segment is skipped (so "g" + "FreeColorMB" + "" -> "https://host/g/FreeColorMB/").
		/// </summary>
		internal static string BuildPhpPath (string host, string phpRoot, string title, string phpFolder)
		{
			// Trims whitespace and then slashes, so " /g/ " becomes "g" and null becomes "".
			string Segment (string s) => (s ?? "").Trim ().Trim ('/');
			string root = Segment (phpRoot);
			// An empty root falls back to DefaultPhpRoot, whereas an empty title or folder is
			// simply dropped. For example, host "h", root "", title "T" and folder "" give
			// "h/g/T/". The host keeps any scheme it carries.
			if (root.Length == 0) root = DefaultPhpRoot;
			string path = Segment (host);
			foreach (string seg in new [] { root, Segment (title), Segment (phpFolder) }) {
				if (seg.Length > 0) path += "/" + seg;
			}
			// The trailing slash lets callers append file names such as "log.php" directly.
			return path + "/";
		}

		/// <summary>
		/// Called from Awake and from logout; every endpoint is phpPath plus a file name, so a
		/// settings change is picked up by all of them at once.
		/// </summary>
		void updateURLpaths ()
		{
			phpPath = BuildPhpPath (GameData.s.settings.host, GameData.s.settings.phpRoot,
				GameData.s.settings.title, GameData.s.settings.phpFolder);
			phpChatPath = phpPath;
			phpChat = "chat.php";
			URL_networkConfiguration = phpPath + "getPhotonAppIDregion.php";
			URL_reportPlayer = phpPath + "reportPlayer.php";
			URL_analyzePlayer = phpPath + "analyzePlayer.php";
			URL_playerUpdate = phpPath + "playerUpdate.php";
			URL_getLeaders = phpPath + "getLeaders.php";
			URL_getRank = phpPath + "getRank.php";
			URL_playerSetCountryCode = phpPath + "playerSetCountryCode.php";
		}

		void Awake ()
		{
			s = this;
			// The paths must exist before Start sends the configuration request.
			updateURLpaths ();
			guiMode = "login";
			// Guards against missing settings here, unlike showWelcome, which reads them directly.
			formText = WelcomeText (GameData.s != null && GameData.s.settings != null ? GameData.s.settings.displayTitle : null);
			splashUI = FindObjectOfType<LegacyLobbyView> ();
			// Provide the colyseus NetAuthAdapter with this player's identity, read lazily at auth time.
			ColyseusProvider.SetLocalIdentityProvider (() => (nickname: formNickname,
				login: formLogin.Length > 0 ? formLogin : loggedWithIP,
				chatBanned: chatBanned));
		}

		void Start ()
		{
			// Assigning false runs the setter, so NetworkStatus starts as Offline; the logged-out
			// event does not fire, because the flag was not true before.
			if (!logged)
				logged = false;
			// Loading the configuration gates both init and the connection attempts in
			// FixedUpdate.
			StartCoroutine (loadNetworkConfiguration ());
		}

		/// <summary>
		/// Adds the build number and a tick-based cache buster, joining with &amp; when the URL
		/// already has a query. With pcVersion "12" and no '?', the URL ends in "?v=12&amp;cb="
		/// followed by the ticks; with no pcVersion, "0" is sent.
		/// </summary>
		static string VersionGateUrl ()
		{
			string thisVersion = "0";
			if (GameData.s != null && GameData.s.settings != null && !string.IsNullOrEmpty (GameData.s.settings.pcVersion))
				thisVersion = GameData.s.settings.pcVersion;
			string glue = URL_networkConfiguration.IndexOf ('?') >= 0 ? "&" : "?";
			return URL_networkConfiguration + glue + "v=" + thisVersion + "&cb=" + DateTime.UtcNow.Ticks; // no-cache
		}

		// Fetches the encrypted multiplayer configuration and the newest build number, then either
		// forces an update or continues to the login forms.
		IEnumerator loadNetworkConfiguration ()
		{
			// Both come from hex strings in the settings; an odd-length string throws here and
			// ends the coroutine before any request is made.
			byte[] key = hex2bin (GameData.s.settings.networkConfigKeyHex);
			byte[] iv = hex2bin (GameData.s.settings.networkConfigIvHex);
			WWW www = new WWW (VersionGateUrl ());
			// Polls once per frame until the request completes.
			while (!www.isFinished ())
				yield return null;
			string webdata = www.text ();
			// A reply containing "inform-" is a message for the player: the marker is stripped and
			// the text is shown, and init is never reached. This check runs before the error
			// check.
			if (webdata.Contains ("inform-")) {
				webdata = webdata.Replace ("inform-", "");
				formText = webdata;
				www.Dispose ();
				yield break;
			}
			if (www.hasError ()) {
				Debug.LogError ("www error: " + www.error + ":" + www.text ());
				unableToConnect (www.error);
			} else {
				// Field 0 is the Base64 configuration, field 2 the newest build number, optional
				// field 3 the download URL and optional field 4 the SHA; field 1 is not read here.
				string[] parts = www.text ().Split ('~');
				if (parts.Length >= 3) {
					if (!DecryptNetworkConfiguration (parts [0], key, iv)) {
						unableToConnect ("Unsupported multiplayer configuration");
						www.Dispose ();
						yield break;
					}
					// Both values must parse as integers; a non-numeric value throws and ends the
					// coroutine without reaching init.
					int thisVersion = int.Parse (GameData.s.settings.pcVersion);
					int newestVersion = int.Parse (parts [2]);
					if (parts.Length >= 4)
						fullGameURL = parts [3];
					// For an older build, the forced-update path takes over and init is never
					// called, so the login forms do not appear.
					if (thisVersion < newestVersion) {
						isUnableToConnect = true;
						string sha = parts.Length >= 5 ? parts [4] : "";
						TriggerForcedUpdate (thisVersion, newestVersion, fullGameURL, sha, true);
						www.Dispose ();
						yield break;
					}
					// Order matters: the watch starts and the configuration flag is set before
					// init shows the forms and FixedUpdate begins connecting.
					StartInSessionVersionWatch ();
					hasNetworkConfiguration = true;
					init ();
				} else
					unableToConnect ("Malformed multiplayer configuration");
			}
			www.Dispose ();
		}

		// Run the updater for a stale build with a valid URL; otherwise fall back to the panel or the
		// login-time modal. atLogin selects which fallback UI to show.
		void TriggerForcedUpdate (int thisVersion, int newestVersion, string url, string sha, bool atLogin)
		{
			// The flag is static, so only the first trigger in the process proceeds, whether it
			// comes from the startup check or from the in-session watch.
			if (_forcedUpdateStarted) return;
			_forcedUpdateStarted = true;
			// Stops Update and FixedUpdate, which freezes the login panel logic and reconnection.
			isUnableToConnect = true;
			// Block ALL gameplay (lobby gates cannot deploy while this is set) plus the panel/modal below.
			LobbyUIBridge.SetVersionGate (true, newestVersion, url);
			if (!atLogin) {
				// In-session hard version gate: the player has already entered a room (or is already
				// playing), so stop gameplay right now. HasUpdater → download+restart through the updater;
				// otherwise → Download/Quit panel. No delay either way.
				Debug.Log ($"[ForcedUpdate] in-session build {newestVersion} detected (on {thisVersion}); stopping game + updating.");
				// A failure to leave the room is logged and swallowed so the update still
				// proceeds.
				try {
					if (GameManager.s != null && NetworkSession.InRoom)
						GameManager.s.LeaveRoom (false);
				} catch (Exception ex) {
					Debug.LogWarning ($"[ForcedUpdate] LeaveRoom during forced update failed: {ex.Message}");
				}
			}
			// Branches are tried in order: the updater when there is a URL, then the wrong-version
			// panel when there is a URL, then plain text on the login panel at login. In-session
			// with neither, only the gate set above remains.
			if (ForcedUpdateController.HasUpdater && url != null && url.Length > 0) {
				if (WrongVersionPanel.s) WrongVersionPanel.s.HandleForcedUpdate (thisVersion, newestVersion, url);
				// Start now — the gate panel's shown client-side; no LeaveRoom delay or extra network dependency.
				ForcedUpdateController.Begin (url, thisVersion, newestVersion, sha);
			} else if (WrongVersionPanel.s && url != null && url.Length > 0) {
				WrongVersionPanel.s.HandleWrongVersion (thisVersion, newestVersion, url);
			} else if (atLogin && LoginPanel.s != null) {
				// No updater, no WrongVersionPanel (e.g. gallery build):
				LoginPanel.s.txtInfo.text = "A required update is available.\nYou are on version: " + thisVersion.ToString ()
					+ "\nPlease download version: " + newestVersion.ToString () + " from:\n\nstudio.example";
			}
			// in-session without panel: gate flag + modal already shown
		}

		// After login, keep checking the (unauthenticated) version endpoint while the client runs, so a
		// mid-game/mid-room deploy still forces the updater. Started from the configuration success path
		// only; a long interval keeps load minimal.
		void StartInSessionVersionWatch ()
		{
			// Prevents a second polling loop, and prevents starting one after an update has begun.
			if (_inSessionWatchRunning || _forcedUpdateStarted) return;
			_inSessionWatchRunning = true;
			StartCoroutine (InSessionVersionWatch ());
		}

		IEnumerator InSessionVersionWatch ()
		{
			// A non-numeric build number ends the watch without any polling.
			if (!int.TryParse (GameData.s.settings.pcVersion, out int thisVersion)) yield break;
			while (!_forcedUpdateStarted) {
				// Polls once per minute; the flag is checked again after the wait because another
				// path may have started the update meanwhile.
				yield return new WaitForSeconds (60f);
				if (_forcedUpdateStarted) yield break; // update begun → stop
				using (UnityWebRequest req = UnityWebRequest.Get (VersionGateUrl ())) {
					yield return req.SendWebRequest ();
					// Failed requests are ignored and the loop waits for the next minute.
					if (req.result == UnityWebRequest.Result.Success) {
						VersionGate.Result gate = VersionGate.Evaluate (thisVersion, req.downloadHandler.text);
						if (gate.UpdateRequired) {
							// Passing false makes TriggerForcedUpdate leave the current room
							// first.
							TriggerForcedUpdate (thisVersion, gate.NewestVersion, gate.DownloadUrl, gate.Sha256, false);
							yield break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Decodes from Base64, decrypts and applies. Any exception, including bad Base64, returns
		/// false. A failed decryption yields "", which ApplyNetworkConfiguration rejects because it
		/// is neither a GUID nor a sentinel payload.
		/// </summary>
		bool DecryptNetworkConfiguration (string encryptedMessage, byte[] key, byte[] iv)
		{
			try {
				byte[] encryptedBytes = Convert.FromBase64String (encryptedMessage);
				string decryptedMessage = DecryptStringFromBytes_Aes (encryptedBytes, key, iv);
				return ApplyNetworkConfiguration (decryptedMessage);
			} catch (Exception ex) {
				Debug.LogError ("Network configuration decryption failed: " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Applies a decrypted network configuration. Supports native Colyseus `ZALRITOR_RT~` payloads.
		/// </summary>
		internal static bool ApplyNetworkConfiguration (string configuration)
		{
			// A bare hyphenated GUID is accepted only when Colyseus is already the active provider
			// and its resolved endpoint is an absolute http or https URI; in that case nothing is
			// changed.
			if (Guid.TryParseExact (configuration, "D", out _)
				&& NetworkProvider.Current is ColyseusProvider
				&& Uri.TryCreate (ColyseusBootstrap.ResolveEndpoint (), UriKind.Absolute, out var configuredEndpoint)
				&& (configuredEndpoint.Scheme == Uri.UriSchemeHttps || configuredEndpoint.Scheme == Uri.UriSchemeHttp)) {
				return true;
			}

			if (string.IsNullOrEmpty (configuration)
				|| !configuration.StartsWith (ZalritorRtSentinel, StringComparison.Ordinal)) {
				Debug.LogError ("[phpLogin] Unsupported multiplayer configuration; expected ZALRITOR_RT endpoint.");
				return false;
			}

			var parts = configuration.Substring (ZalritorRtSentinel.Length).Split ('~');
			var endpoint = parts [0].Trim ();
			// Normalize websocket schemes to HTTP(S): the native ColyseusClient derives its websocket URL and
			// uses these as the matchmake origin. A `ws://host:port` value would double the scheme and request
			// an invalid `http:///ws://…` URI.
			if (!Uri.TryCreate (endpoint, UriKind.Absolute, out var parsedEndpoint)
				|| (parsedEndpoint.Scheme != Uri.UriSchemeHttps && parsedEndpoint.Scheme != Uri.UriSchemeHttp
					&& parsedEndpoint.Scheme != "wss" && parsedEndpoint.Scheme != "ws")) {
				Debug.LogError ("[phpLogin] Invalid multiplayer endpoint in ZALRITOR_RT configuration.");
				return false;
			}
			if (parsedEndpoint.Scheme == "ws" || parsedEndpoint.Scheme == "wss") {
				var normalized = new UriBuilder (parsedEndpoint) {
					Scheme = parsedEndpoint.Scheme == "wss" ? Uri.UriSchemeHttps : Uri.UriSchemeHttp,
					Port = parsedEndpoint.IsDefaultPort ? -1 : parsedEndpoint.Port
				};
				endpoint = normalized.Uri.AbsoluteUri;
			}
			// A missing or blank room field falls back to "zalritor".
			string room = parts.Length > 1 && !string.IsNullOrWhiteSpace (parts [1])
				? parts [1].Trim () : "zalritor";
			var endpointVar = Resources.Load<StringVar> ("Net/ZalritorRtEndpoint");
			var roomVar = Resources.Load<StringVar> ("Net/ZalritorRtRoomName");
			// Missing assets cause a failure before anything is written, so a partial
			// configuration is never applied.
			if (endpointVar == null || roomVar == null) {
				Debug.LogError ("[phpLogin] Multiplayer configuration assets missing under Resources/Net/.");
				return false;
			}
			endpointVar.Value = endpoint;
			roomVar.Value = room;
			// Init runs only after both values are stored, since it is called after both assets
			// are written.
			ColyseusBootstrap.Init ();
			Debug.Log ($"[phpLogin] Multiplayer endpoint={endpoint} room={room}");
			return true;
		}

		// AES decrypt, AES-ECB-PKCS7 decrypt from bytes to string
		private string DecryptStringFromBytes_Aes (byte[] cipherBytes, byte[] key, byte[] iv)
		{
			// Any failure, such as an invalid key size or bad padding, is logged and returns "",
			// which the caller treats as an unsupported configuration.
			try {
				using (Aes aesAlg = Aes.Create ()) {
					aesAlg.Key = key;
					aesAlg.IV = iv;
					aesAlg.Mode = CipherMode.ECB;
					aesAlg.Padding = PaddingMode.PKCS7;

					using (ICryptoTransform decryptor = aesAlg.CreateDecryptor (aesAlg.Key, aesAlg.IV)) {
						byte[] decryptedBytes = decryptor.TransformFinalBlock (cipherBytes, 0, cipherBytes.Length);
						return Encoding.UTF8.GetString (decryptedBytes);
					}
				}
			} catch (Exception e) {
				Debug.LogError ("AES Decryption error: " + e.Message);
				return "";
			}
		}

		/// <summary>
		/// Converts Hex String to Byte Array
		/// </summary>
		/// <param name="hexString"></param>
		/// <returns></returns>
		byte[] hex2bin (string hexString)
		{
			if (hexString.Length % 2 != 0)
				throw new ArgumentException ("Hex string must have even number of characters");
			byte[] bytes = new byte[hexString.Length / 2];
			for (int i = 0; i < hexString.Length; i += 2) {
				bytes [i / 2] = Convert.ToByte (hexString.Substring (i, 2), 16);
			}
			return bytes;
		}

		/// <summary>
		/// Stops the frame loops through isUnableToConnect, shows the cause, and leaves the scene
		/// after 7 seconds. Invoke finds reloadScene by its string name, so renaming that method
		/// breaks the call without any error at build time.
		/// </summary>
		public void unableToConnect (string cause)
		{
			isUnableToConnect = true;
			LoginPanel.s.txtInfo.text = "Cannot connect!\nContact: support@studio.example" +
			"\nCause: " + cause;
			Invoke ("reloadScene", 7);
		}
		void reloadScene ()
		{
			SceneRouter.Leave ();
		}

		/// <summary>
		/// Sets the flag first, so the lobby UI and event listeners see a logged-in state; the
		/// event raiser is optional.
		/// </summary>
		void becomeLogged ()
		{
			logged = true;
			if (splashUI != null) {
				splashUI.updateUI ();
				splashUI.showLobby ();
			}
			OnBecameLogged.Invoke ();
			GameEventRaiser.s?.RaiseLoggedIn();
		}

		/// <summary>
		/// Runs after configuration and again on every logout. Single player logs in as a guest
		/// without a server. The saved login is restored and a fresh guest nickname is allocated on
		/// each call, but formNickname takes it only while GuestNickname reports it as unassigned.
		/// </summary>
		public void init ()
		{
			// For single player mode, it automatically logs in as a guest
			if (Game.isSinglePlayer) {
				logged = true;
				isGuest = true;
			} else
				showWelcome ();
			formLogin = PlayerPrefs.GetString ("savedLogin");
			LoginPanel.s.inputLogin.text = formLogin;
			assignNickname = GuestNickname.Allocate ();
			if (GuestNickname.IsUnassigned (formNickname))
				formNickname = assignNickname;
			NetworkSession.LocalPlayerName = assignNickname;
			LoginPanel.s.inputNickname.text = assignNickname;
			// Only a session that is already logged, which here means single player, joins the
			// lobby chat at once; everyone else joins after Login succeeds.
			if (logged)
				SuperChat.s.startAddLobbyPlayer ();
			else if (!Game.isSinglePlayer)
				Debug.Log ("[phpLogin] Waiting for the player to choose an account "
				+ "(login, new account, or Play as guest).");
		}

		/// <summary>
		/// Reads the settings without null checks, so GameData must be loaded before this runs.
		/// </summary>
		void showWelcome ()
		{
			// the landing panel is now the combined login/new-account panel shown in its default "Login" mode
			LoginPanel.s.SetMode (LoginPanel.LoginPanelMode.Login);
			formText = WelcomeText (GameData.s.settings.displayTitle);
		}

		// Welcome line shown above the login/new-account forms.
		// Returns "" when there is no display title to welcome into.
		public static string WelcomeText (string displayTitle)
		{
			// Whitespace-only titles also give ""; " Arena " gives "Welcome to Arena !".
			if (string.IsNullOrWhiteSpace (displayTitle))
				return "";
			return "Welcome to " + displayTitle.Trim () + " !";
		}

		/// <summary>
		/// Static, so a started update stays blocked from restarting across scene reloads in the
		/// same process; the watch flag below belongs to the instance.
		/// </summary>
		static bool _forcedUpdateStarted;
		bool _inSessionWatchRunning;
		// Wire prefix marking a Colyseus endpoint configuration.
		internal const string ZalritorRtSentinel = "ZALRITOR_RT~";
		// Apache document-root folder holding the PHP services (phpPath = host/{phpRoot}/{title}/{phpFolder}/).
		// Distinct from GameData.title, which doubles as the Unity PlayerSettings.productName and so can't be forced to match.
		internal const string DefaultPhpRoot = "g";
		/// <summary>
		/// Posts the cause with a platform and version tag. loggingDisconnect blocks FixedUpdate
		/// from starting another post during the request and for one second after it.
		/// </summary>
		IEnumerator LogDisconnect ()
		{
			loggingDisconnect = true;
			print ("LOGGING DISCONNECT: " + disconnectCause);
			WWWForm form = new WWWForm ();
			// Every platform other than WebGL reports as "PC".
			bool PC = Application.platform != RuntimePlatform.WebGLPlayer;
			form.AddField ("gameVersion", (PC ? "PC" : "WebGL") + "-" + Game.displayVersion);
			form.AddField ("formLogin", formLogin);
			form.AddField ("formNickname", formNickname);
			form.AddField ("cause", disconnectCause);
			UnityWebRequest www = UnityWebRequest.Post (phpPath + "log.php", form);
			yield return www.SendWebRequest ();
			string webdata = www.text ();
			if (www.hasError ()) {
				print ("www.error=" + www.error + "   :   response=" + webdata);
			} else {
				print ("SUCCESSFULLY LOGGED DISCONNECT: " + disconnectCause);
				disconnectCause = "";
			}
			www.Dispose ();
			yield return new WaitForSeconds (1f);
			loggingDisconnect = false;
		}

		bool isUnableToConnect;
		bool loggingDisconnect;

		// Throttles portal login re-entry while a slow deferred bridge wait is still in flight.
		Coroutine _portalLoginRequest;
		/// <summary>
		/// -1 disables the throttle for the first attempt; a successful guest login sets it to 0,
		/// which also disables the throttle, because the wait needs a positive value.
		/// </summary>
		float timeOfLastLoginAttempt = -1;

		/// <summary>
		/// Checks run in priority order: single player and connection failure stop everything, a
		/// pending disconnect log comes next, and reconnection last.
		/// </summary>
		void FixedUpdate ()
		{
			if (Game.isSinglePlayer)
				return;
			if (isUnableToConnect)
				return;
			if (!loggingDisconnect && disconnectCause.Length > 0) {
				StartCoroutine (LogDisconnect ());
				return;
			}
			if (NetworkSession.InRoom) {
				NetworkSession.Disconnect ();
				print ("Network session is still in a room, so disconnecting...");
			}
			// Counts fixed ticks while unconnected: a connect is requested on tick 1 and every
			// 120th tick while fully Disconnected, and tick 700 disconnects and leaves the scene.
			// At the default 0.02 s step, that is every 2.4 s and after 14 s.
			if (hasNetworkConfiguration && !NetworkSession.IsConnected) {
				connectAttemptCount++;
				if (connectAttemptCount == 700) {
					if (NetworkSession.ConnectionState != ConnectionState.Disconnecting)
						NetworkSession.Disconnect ();
					reloadScene ();
				} else if (NetworkSession.ConnectionState != ConnectionState.Connecting &&
					NetworkSession.ConnectionState != ConnectionState.Connected && NetworkSession.ConnectionState != ConnectionState.Disconnecting &&
					(connectAttemptCount == 1 || connectAttemptCount % 120 == 0) &&
					NetworkSession.ConnectionState == ConnectionState.Disconnected)
                        NetworkSession.Connect (Game.gameVersion);
			} else
				connectAttemptCount = 0;
		}

		/// <summary>
		/// Hides the login panel while logged in or in single player; otherwise shows it and copies
		/// formText into it every frame.
		/// </summary>
		void Update ()
		{
			if (isUnableToConnect)
				return;

			if (logged || Game.isSinglePlayer) {
				if (LoginPanel.s.gameObject.activeSelf)
					LoginPanel.s.gameObject.SetActive (false);
				return;
			} else {
				if (!LoginPanel.s.gameObject.activeSelf)
					LoginPanel.s.gameObject.SetActive (true);
				LoginPanel.s.txtInfo.text = formText;
			}

			// While disconnected, formText shows the connection state, replacing any earlier
			// message until the welcome text returns.
			if (!NetworkSession.IsConnected) {
				waitingForNetworkConnect = true;
				formText = NetworkSession.ConnectionState.ToString () ?? "";
				return;
			} else {
				connectAttemptCount = 0;
				if (waitingForNetworkConnect) {
					waitingForNetworkConnect = false;
					showWelcome ();
				}
			}
			// The overlay blocks input while a request is in flight; banned players keep it shown.
			if (lockForms) {
				LoginPanel.s.lockFormsObj.SetActive (true);
				return;
			}
			LoginPanel.s.lockFormsObj.SetActive (false);
			switch (guiMode) {
			// the combined panel's login mode is the legacy "login" (sign-in) branch
			case "login":
				// The raw text is stored and the filtered text is written back, so formLogin holds
				// unfiltered input until the next frame reads the filtered field.
				formLogin = LoginPanel.s.inputLogin.text;
				LoginPanel.s.inputLogin.text = formLogin.AlphaNum ();
				formPassword = LoginPanel.s.inputPass.text;
				LoginPanel.s.inputPass.text = formPassword.AlphaNum ();
				break;
			case "newAccount":
				// new-account mode of the combined panel (legacy "newAccount" branch)
				formLogin = LoginPanel.s.inputLogin.text;
				LoginPanel.s.inputLogin.text = formLogin.AlphaNum ();
				formPassword = LoginPanel.s.inputPass.text;
				LoginPanel.s.inputPass.text = formPassword.AlphaNum ();
				assignNickname = LoginPanel.s.inputNickname.text;
				// Nicknames shorter than two characters are written back unchanged. Longer ones
				// are cleaned, and if under three characters after trimming they are wrapped, so
				// "ab" becomes "-ab-". The result is saved to PlayerPrefs on every frame in this
				// mode.
				if (assignNickname.Length > 1) {
					assignNickname = assignNickname.CleanNickname ();
					LoginPanel.s.inputNickname.text = assignNickname;
					if (assignNickname.Length == 0)
						assignNickname = "";
					else {
						string nickTxt = assignNickname.Trim ();
						if (nickTxt.Length < 3)
							nickTxt = "-" + assignNickname + "-";
						formNickname = nickTxt;
						PlayerPrefs.SetString ("nickname", nickTxt);
						PlayerPrefs.Save ();
					}
				}
				LoginPanel.s.inputNickname.text = assignNickname;
				break;
			}
		}

		/// <summary>
		/// Clears the credentials and locks the forms before Login sends the fixed guest
		/// credentials.
		/// </summary>
		public void playAsGuest ()
		{
			curXP = 0;
			formLogin = "";
			formPassword = "";
			lockForms = true;
			isGuest = true;
			startLogin ();
		}

		public void startLogin ()
		{
			StartCoroutine (Login ());
		}

		/// <summary>
		/// Ignored without a portal token. A previous pending request is stopped so only one
		/// deferred login is waiting.
		/// </summary>
		public void startPortalLogin (string portalUsername)
		{
			if (!CrazyIdentityForLogin.HasToken) {
				return;
			}

			// Coalesce external portal callbacks so the slow CrazyGames identity wait only ever keeps
			// one deferred login request alive at a time.
			if (_portalLoginRequest != null) {
				StopCoroutine (_portalLoginRequest);
			}

			_portalLoginRequest = StartCoroutine (StartPortalLoginWhenReady (portalUsername));
		}

		IEnumerator StartPortalLoginWhenReady (string portalUsername)
		{
			// Waits up to 10 seconds of real time for an in-flight request to release lockForms;
			// it gives up if the forms are still locked or the token is gone.
			float deadline = Time.realtimeSinceStartup + 10f;
			while (lockForms && Time.realtimeSinceStartup < deadline)
				yield return null;

			if (lockForms || !CrazyIdentityForLogin.HasToken) {
				_portalLoginRequest = null;
				yield break;
			}

			// An existing session is logged out first, because Login stops at once when already
			// logged; the fields set next overwrite what logout's init restored.
			if (logged)
				logout ();

			isGuest = false;
			guiMode = "portalAccount";
			formNickname = string.IsNullOrWhiteSpace (portalUsername) ? "Player" : portalUsername.Trim ();
			formLogin = formNickname;
			// A fixed placeholder password; the portal identity travels in the token fields that
			// Login adds.
			formPassword = "portal-managed";
			_portalLoginRequest = null;
			startLogin ();
		}

		IEnumerator Login ()
		{
			print ("Login()");
			formText = "...Connecting...";
			// A repeated call only shows the lobby again and sends nothing.
			if (logged) {
				print ("WARNING:  Already logged in!  (ABORT)");
				if (splashUI != null) {
					splashUI.updateUI ();
					splashUI.showLobby ();
				}
				yield break;
			}
			lockForms = true;
			// Limit rapid repeated login requests (except newAccount).
			if (guiMode != "newAccount")
				while (timeOfLastLoginAttempt > 0 && Time.time - timeOfLastLoginAttempt < 3f) {
					print ("WAITING FOR 3 SECONDS BEFORE CALLING ANOTHER LOGIN()...");
					formText = "...Connecting...";
					yield return new WaitForSeconds (1f);
				}
			timeOfLastLoginAttempt = Time.time;
			WWWForm form = new WWWForm ();
			bool PC = Application.platform != RuntimePlatform.WebGLPlayer;
			form.AddField ("gameVersion", (PC ? "PC" : "WebGL") + "-" + Game.displayVersion);
			// Guests send fixed credentials, and the server supplies the identity and nickname.
			if (isGuest) {
				// Guest auth uses fixed credentials with nickname request enabled.
				form.AddField ("formLogin", "Guest");
				form.AddField ("formPassword", "Guest");
				form.AddField ("requestNickname", 1);
			} else {
				form.AddField ("formLogin", formLogin);
				form.AddField ("formPassword", formPassword);
				form.AddField ("formNickname", formNickname);
				print ("AddField:formNickname=" + formNickname);
			}
			form.AddField ("guiMode", guiMode);
			// Crazy Games managed login (no-op when not in CG / no identity cached).
			form.AddField ("crazyUserId", CrazyIdentityForLogin.GetCrazyUserIdForLoginForm ());
			form.AddField ("crazyUserToken", CrazyIdentityForLogin.GetCrazyUserTokenForLoginForm ());

			// Cross-domain identity carry.
			form.AddField ("syncState", IdentityEnvelope.Build ());
			form.AddField ("webId", WebIdForLogin.Get () ?? "");
			print (phpPath + "playerLogin.php");
			UnityWebRequest www = UnityWebRequest.Post (phpPath + "playerLogin.php", form);
			yield return www.SendWebRequest ();
			// The forms are unlocked as soon as the reply arrives; success and ban branches lock
			// them again.
			lockForms = false;

			string webdata = www.text ();
			// As with the configuration request, a message reply is checked before the error state
			// and is shown as is.
			if (webdata.Contains ("inform-")) {
				webdata = webdata.Replace ("inform-", "");
				formText = webdata;
				www.Dispose ();
				yield break;
			}
			if (www.hasError ()) {
				print ("www.error=" + www.error + "   :   www.text()=" + www.text ());
				formText = "Cannot Connect! (Sorry)\nEmail support at: support@studio.example\n";
				www.Dispose ();
				yield break;
			}
			string result = www.text ();
			// A reply that is not JSON fails to parse, which returns false and leads to the
			// plain-word cases in the else branch.
			if (readSavedPlayerData (result)) {
				if (alreadyLoggedIn ()) {
					www.Dispose ();
					yield break;
				}
				//Game.login only used by server and cannot be spaces:
				if (loggedWithIP.Length == 0) {
					PlayerPrefs.SetString ("savedLogin", formLogin);
					PlayerPrefs.Save ();
				}
				if (formNickname.Length > 0 && !GuestNickname.IsUnassigned (formNickname))
					formText = "Welcome Back, " + formNickname + "!";
				else
					formText = "";
				formText += "\n...Connecting...";
				lockForms = true;
				yield return new WaitForSeconds (1f);
				// A guest reply of seven or more characters counts as success, and the guest
				// identity becomes the login, the password and Game.login.
				if (isGuest) {
					if (www.text ().Length >= 7) {
						www.Dispose ();
						formLogin = loggedWithIP;
						formPassword = loggedWithIP;
						Game.login = loggedWithIP;
						becomeLogged ();
						isGuest = true;
						// Zero disables the throttle for the next Login call.
						timeOfLastLoginAttempt = 0;
					} else {
						if (www.text () == "banned") {
							formText = "PROBLEM!\nYou have been banned!\nContact: support@studio.example";
							isGuest = false;
							logged = false;
							loggedWithIP = "";
							lockForms = true;
							www.Dispose ();
							yield break;
						} else {
							print ("WARNING: www.text()==" + www.text ());
							loggedWithIP = "";
						}
					}
				} else {
					becomeLogged ();
					isGuest = false; // register to master server as a regular non-guest
					Game.login = formLogin;
				}
				// Every successful path refreshes the stats, sends the country code and joins the
				// lobby chat.
				updateXPstats ();
				StartCoroutine (savePlayerCountryCode ());
				SuperChat.s.startAddLobbyPlayer ();
				www.Dispose ();
			} else {
				print ("readSavedPlayerData returned false!");
				switch (www.text ()) {
				// A ban leaves the forms locked, so the player cannot retry from this panel.
				case "banned":
					formText = "PROBLEM!\nYou have been banned!\nContact: support@studio.example";
					isGuest = false;
					logged = false;
					loggedWithIP = "";
					lockForms = true;
					www.Dispose ();
					yield break;
				case "crazyTokenInvalid":
					// The CrazyGames token was rejected by the server. Tell the player to reload.
					formText = "Crazygames sign-in expired.\nPlease reload the page and try again.";
					formPassword = "";
					break;
				case "missingLoginOrPass":
					formText = "PROBLEM!\nYou must enter your Login and Password!";
					break;
				case "wrongPassword":
					formText = "PROBLEM!\nYour Login or Password is wrong!";
					formPassword = "";
					break;
				case "noAccount":
					formPassword = "";
					formText = "PROBLEM!\nWe cannot find that Login.\nHave you created an account?";
					break;
				// Switches to sign-in mode and runs Login again as a non-guest; the new call waits
				// out the three-second throttle, because the last attempt was just recorded.
				case "createdIPAccount":
					guiMode = "login"; // the combined panel's sign-in mode (legacy "login")
					isGuest = false;
					www.Dispose();
					StartCoroutine (Login ());
					yield break;
				// The new account is logged in directly from the form values, without a second
				// request.
				case "createdAccount":
					formText = "Welcome To " + GameData.s.settings.displayTitle + "!";
					PlayerPrefs.SetString ("savedLogin", formLogin);
					PlayerPrefs.SetString ("nickname", formNickname.Trim ());
					PlayerPrefs.Save ();
					curXP = 0;
					if (formLogin != null && formLogin.Length > 0)
						NetworkSession.LocalPlayerName = formLogin;
					lockForms = true;
					yield return new WaitForSeconds (1f);
					becomeLogged ();
					isGuest = false;
					updateXPstats ();
					StartCoroutine (savePlayerCountryCode ());
					break;
				case "accountAlreadyExists":
					formText = "PROBLEM!\nThat Login ID already exists!\n(Please choose another)";
					break;
				// The rejected nickname is cleared from the form, the field and PlayerPrefs.
				case "nicknameTaken":
					formText = "PROBLEM!\nNickname \"" + formNickname + "\" already exists!\n(Please choose another)";
					formNickname = "";
					LoginPanel.s.inputNickname.text = "";
					PlayerPrefs.SetString ("nickname", "");
					PlayerPrefs.Save ();
					break;
				default:
					// Surface any other server message on the login form rather than leaving it blank.
					{
						string response = (www.text () ?? "").Trim ();
						if (response.Length > 0) {
							print ("phpLogin: unmapped server response -> \"" + response + "\"");
							formText = "PROBLEM!\n" + response;
						}
					}
					break;
				}
				www.Dispose ();
				yield break;
			}
		}

		/// <summary>
		/// Every stat and key is reset before parsing, so a failed parse leaves zeroed values
		/// rather than the previous account's. LocalPlayerName is set from formLogin even on
		/// failure.
		/// </summary>
		bool readSavedPlayerData (string webdata)
		{
			curXP = 0;
			xp = 0;
			xpNeeded = 0;
			initXP = 0;
			curRank = 0;
			Game.curRank = curRank;
			curLevel = 0;
			Game.curPlayerLevel = curLevel;
			curKills = 0;
			curFlagsCaptured = 0;
			curDeaths = 0;
			updateXPstats_prevXP = -1;
			scoreKey = "";
			scoreKeyExp = 0;
			socialAuthToken = "";
			socialAuthTokenExp = 0;
			NetworkSession.LocalPlayerName = formLogin;
			try {
				playerLoginData = JsonUtility.FromJson<PlayerLoginData> (webdata);
			} catch {
				return false;
			}
			// Names are separated by '~'; "a~~b" adds "a" and "b" and skips the empty entry.
			string[] bLogins = playerLoginData.blockedLogins.Split ('~');
			foreach (string blockedLogin in bLogins) {
				if (blockedLogin.Length == 0 || blockedLogins.Contains (blockedLogin))
					continue;
				blockedLogins.Add (blockedLogin);
			}
			// The nickname is chosen by GuestNickname.Resolve from the server's value and the
			// form's value, then saved in both branches.
			assignNickname = GuestNickname.Resolve (playerLoginData.nickname, formNickname);
			chatBanned = playerLoginData.chatBanned;
			scoreKey = playerLoginData.scoreKey ?? "";
			scoreKeyExp = playerLoginData.scoreKeyExp;
			socialAuthToken = playerLoginData.socialAuthToken ?? "";
			socialAuthTokenExp = playerLoginData.socialAuthTokenExp;
			curKills = playerLoginData.kills;
			curFlagsCaptured = playerLoginData.flagsCaptured;
			curDeaths = playerLoginData.deaths;
			initXP = playerLoginData.xp;
			curXP = initXP;
			if (isGuest) {
				// Only guests take the identity from the ip field.
				loggedWithIP = playerLoginData.ip;
				formNickname = assignNickname;
				PlayerPrefs.SetString ("nickname", assignNickname);
				PlayerPrefs.Save ();
				print ("IS GUEST!  assignNickname=" + assignNickname);
			} else {
				PlayerPrefs.SetString ("nickname", assignNickname);
				PlayerPrefs.Save ();
				formNickname = assignNickname;
			}

			updateXPstats ();
			return true;
		}

		public bool alreadyLoggedIn ()
		{
			return false;
		}

		[System.NonSerialized]
		[HideInInspector]
		public string formText = "";
		private string assignNickname = "";

		/// <summary>
		/// Sets formText one frame later, so it replaces any value written earlier in the current
		/// frame.
		/// </summary>
		IEnumerator showDelayedMsg (string msg)
		{
			yield return null;
			formText = msg;
		}

		/// <summary>
		/// Guests without a form login are ranked by their identity. The reply must be an integer;
		/// anything else throws and ends the coroutine before the rank is stored.
		/// </summary>
		public static IEnumerator UpdateRank ()
		{
			WWWForm form = new WWWForm ();
			if (formLogin.Length == 0 && loggedWithIP.Length > 0)
				form.AddField ("loginName", loggedWithIP);
			else
				form.AddField ("loginName", formLogin);
			UnityWebRequest www = UnityWebRequest.Post (URL_getRank, form);
			yield return www.SendWebRequest ();
			if (www.hasError ()) {
				print (www.error);
				www.Dispose ();
			} else {
				int rank = Int32.Parse (www.text ());
				www.Dispose ();
				curRank = rank;
				Game.curRank = curRank;
				if (splashUI)
					splashUI.updateUI ();
			}
		}
		// Handles logout.
		public static void logout ()
		{
			// Unlink Nakama first so its async calls aren't in flight against the about-to-die Colyseus session.
			SocialProvider.Current.EndAuth ();
			// The room is left before disconnecting; the social session was already ended above.
			if(NetworkSession.Room != null)
				NetworkSession.LeaveRoom ();
			NetworkSession.Disconnect ();
			formPassword = "";
			socialAuthToken = "";
			socialAuthTokenExp = 0;
			isGuest = false;
			// Going from logged to not logged fires OnLoggedOut here.
			logged = false;
			lockForms = false;
			initXP = 0;
			s.updateURLpaths();
			// Guest sessions also drop their login; init below reloads formLogin from the saved
			// login in either case.
			if (loggedWithIP.Length > 0) {
				loggedWithIP = "";
				formLogin = "";
				savedLogin = null;
			}
			LoginPanel.s.inputPass.text = "";
			LoginPanel.s.inputLogin.text = "";
			LoginPanel.s.inputNickname.text = "";
			Game.login = "";
			// init allocates a new guest nickname and shows the welcome mode; guiMode is reset
			// last.
			s.init ();
			if (splashUI != null)
				splashUI.init ();
			s.guiMode = "login"; // combined panel's sign-in mode (legacy "login")
		}

		// Handles updateXPstats.
		public static void updateXPstats ()
		{
			if (formLogin == "Guest") {
				print ("ABORT updateXPstats, waiting for formLogin...");
				return;
			}
			xp = curXP;
			xpNeeded = Game.calcXPNeededForNextLevel ();
			curLevel = Game.calcLevel (xp);
			if (Game.isMultiplayer && curXP != updateXPstats_prevXP)
				if (s)
					s.StartCoroutine (UpdateRank ());
			updateXPstats_prevXP = xp;

			// Clamps the level to the chosen room's maximum level.
			int levelClamped = curLevel;
			// A room maximum of -1 means no limit; clamping while in the garage also resets the
			// upgrades.
			if (GameData.s.choices.chosenRoomMaxLevel > -1 &&
			    levelClamped > GameData.s.choices.chosenRoomMaxLevel) {
				print ("Clamping Level to: MainMenu.chosenRoomMaxLevel: " +
				       GameData.s.choices.chosenRoomMaxLevel.ToString ());
				levelClamped = GameData.s.choices.chosenRoomMaxLevel;
				if (Game.s.isInGarage)
					resetCurUpgrades ();
			}
			// Bucks grow with the triangular number of the level: level 3 gives 3*4/2 = 6, so with
			// startCash 100 and bucksPerLevel 50 the total is 100 + 300 = 400.
			totalMotorBucks = GameData.s.settings.startCash +
			                  (Mathf.FloorToInt (levelClamped * (levelClamped + 1) / 2f) * GameData.s.settings.bucksPerLevel);
			curMotorBucks = totalMotorBucks - getTotalBucksSpent ();
			// Overspending resets every car's upgrades; the balance is computed again on the next
			// call.
			if (curMotorBucks < 0) {
				Debug.LogError ("OOPS: curMotorBucks = " + curMotorBucks);
				resetCurUpgrades ();
			}
			Game.curPlayerLevel = curLevel;
			Game g = Game.s;
			// A running client receives the unclamped XP.
			if (g && g.hasClient) {
				(g.client).assignLevel (xp);
			}
			if (splashUI)
				splashUI.updateUI ();
			if (LobbyUIBridge.s) LobbyUIBridge.s.PublishNow();
			if (GarageUIBridge.s) GarageUIBridge.s.PublishNow();
		}
		// Returns upgradePref.
		public static int getUpgradePref (int carNum, int upgradeNum)
		{
			// Keys have the form "<login>.<car>.<upgrade>"; a missing key reads as 0. Values above
			// the maximum are clamped and written back.
			string pref = formLogin + "." + carNum.ToString () + "." + upgradeNum.ToString ();
			int val = PlayerPrefs.GetInt (pref);
			if (val > GameData.s.settings.maxUpgradeLevelPerStat) {
				val = GameData.s.settings.maxUpgradeLevelPerStat;
				PlayerPrefs.SetInt (pref, val);
			}
			return val;
		}
		// Handles a suitable Total Bucks spent.
		public static int getTotalBucksSpent ()
		{
			int total = 0;
			for (int j = 1; j <= Game.totalUpgrades; j++) {
				for (int i = getUpgradePref (Game.chosenCarNum, j); i > 0; i--) {
					total += Game.costForUpgrade (i - 1);
				}
			}
			return total;
		}
		// Handles a suitable Cur Upgrades.
		public static void resetCurUpgrades ()
		{
			print (">>>>>>>>>>>> resetCurUpgrades <<<<<<<<<<<<<<");
			for (int i = 1; i <= Game.totalUpgrades; i++) {
				// Car indexes run from 0 through carPrefabs.Length inclusive, all under the
				// current formLogin.
				for (int j = 0; j <= GameData.s.settings.carPrefabs.Length; j++)
					PlayerPrefs.SetInt (formLogin + "." + j.ToString () + "." + i.ToString (), 0);
			}
		}
		// Returns upgradesTxt.
		public static string getUpgradesTxt ()
		{
			// Refreshes the stats first, then builds each level followed by a dot; levels 1, 0 and
			// 3 give "1.0.3.".
			updateXPstats ();
			string upgradesTxt = "";
			for (int i = 1; i <= Game.totalUpgrades; i++) {
				int curLevelOfUpgrade = getUpgradePref (Game.chosenCarNum, i);
				upgradesTxt += curLevelOfUpgrade + ".";
			}
			return upgradesTxt;
		}
		// Returns upgradesList.
		public static int[] getUpgradesList (string upgradesTxt)
		{
			// Reads the first totalUpgrades dot-separated values, so the empty item after the
			// trailing dot is never parsed; fewer values throw.
			int[] upgradesList = new int[Game.totalUpgrades];
			for (int i = 1; i <= Game.totalUpgrades; i++) {
				string txt = upgradesTxt.Split ('.') [(i - 1)];
				upgradesList [i - 1] = Int32.Parse (txt);
			}
			return upgradesList;
		}

		// Sends the saved country code to the server.
		IEnumerator savePlayerCountryCode ()
		{
			string countryCodeTxt = PlayerPrefs.GetString ("CountryCode").Trim ();
			// Only a two-letter saved code is sent; anything else ends the coroutine without a
			// request.
			if (countryCodeTxt.Length != 2) {
				print ("WARNING: countryCodeTxt:" + countryCodeTxt + " is missing.  (ABORT)");
				yield break;
			}
			WWWForm form = new WWWForm ();
			if (loggedWithIP.Length > 0)
				form.AddField ("login", loggedWithIP);
			else
				form.AddField ("login", formLogin);
			form.AddField ("countryCode", countryCodeTxt);
			UnityWebRequest www = UnityWebRequest.Post (URL_playerSetCountryCode, form);
			yield return www.SendWebRequest ();
			if (www.hasError ())
				print ("countryCode DB ERROR:" + www.error + ":" + www.text ());
			www.Dispose ();
		}

		/// <summary>
		/// Filled by JsonUtility by field name; fields missing from the reply keep their default
		/// values, and blockedLogins holds '~'-separated names.
		/// </summary>
		public struct PlayerLoginData
		{
			public string ip;
			public int xp;
			public string nickname;
			public int timeSinceLastLogin;
			public bool chatBanned;
			public string blockedLogins;
			public string blockedIPs;
			public bool useOldGameLogin;
			public string scoreKey;
			public int scoreKeyExp;
			public string socialAuthToken;
			public int socialAuthTokenExp;
			public int kills;
			public int flagsCaptured;
			public int deaths;
		}

	}
}
