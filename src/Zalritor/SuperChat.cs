/*
 * Runs the lobby chat panel against a PHP chat endpoint and also holds the garage upgrade screen
 * and a map-loading helper. Start launches a looping coroutine that, while logged in, starts a
 * chat fetch and a nickname fetch every chatUpdateDelay seconds. Each chat fetch appends one
 * MsgBtn row per new message, advances lastMsgID, and may then start a private-mail poll,
 * throttled to one start per 8 seconds. Sending goes SendChatText, then sendLobbyChat, then
 * getLobbyChat, so the sender's own line comes back through the same fetch path. UpgradesUI keeps
 * upgrade levels in PlayerPrefs per login, car and stat, and redraws every row from them after
 * each buy or sell.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;
using Zalritor.Net;
using Zalritor.QA;
using Zalritor.UI;

namespace Zalritor {

	/// <summary>
	/// Singleton reached through s, which Awake sets before any Start runs; the request flags below
	/// keep chat and mail fetches from overlapping.
	/// </summary>
	public class SuperChat : MonoBehaviour
	{
		public static SuperChat s;

		public GameObject msgBtnContainer;
		public GameObject msgBtnPrefab;
		public GameObject chatPanel;

		public ScrollRect scrollRect;
		public InputField inputField;

		/// <summary>
		/// Holds every row getLobbyChat created; rows destroyed by moderator commands stay in the
		/// list as Unity-null entries, which is why every loop over it checks for null.
		/// </summary>
		[NonSerialized] public List<MsgBtn> 	msgBtns = new List<MsgBtn>();
		[NonSerialized] public bool 			isMod;

		/// <summary>
		/// Lobby mail rows refreshed by getLobbyMail.
		/// </summary>
		[NonSerialized] public List<LobbyMailRow> lobbyMail = new List<LobbyMailRow>();

		public string[] lobbyNicknames;

		/// <summary>
		/// Reset to 0 on logout, so the first fetch after the next login starts from the beginning
		/// again.
		/// </summary>
		int 	lastMsgID;
		bool 	isGettingLobbyChat;
		bool 	isGettingLobbyMail;
		/// <summary>
		/// Unscaled time before which no new mail poll may start; getLobbyMail sets it to start
		/// time plus 8 seconds.
		/// </summary>
		float 	lobbyMailPollAt;
		/// <summary>
		/// Seconds between poll ticks: 5 while in the lobby, otherwise 10; chosen once in Start.
		/// </summary>
		float 	chatUpdateDelay;
		bool 	inputHadText;
		/// <summary>
		/// Last scroll position seen below the top; starts at 0, the bottom of the view.
		/// </summary>
		float 	lastScrollPos;
		/// <summary>
		/// One-shot latch: once set, startRemoveLobbyPlayer sends nothing again for this
		/// component's lifetime.
		/// </summary>
		bool 	isRemovedFromLobby;
		/// <summary>
		/// Formatted outgoing line, written by SendChatText and read by sendLobbyChat when it
		/// builds its form.
		/// </summary>
		string 	myMsg = "";

		void Awake ()
		{
			s = this;
		}

		void Start ()
		{
			chatUpdateDelay = Game.s.isInLobby ? 5 : 10;
			StartCoroutine( startLobbyChatUpdater());

			// Stays hidden until the first logged-in poll tick, when startGetLobbyChat shows and
			// focuses it.
			inputField.gameObject.SetActive(false);

			// Covers a login that finished before this Start; the OnBecameLogged listener covers
			// later logins.
			if( phpLogin.logged )
			{
				StartCoroutine( checkIfMod());
			}

			phpLogin.s.OnBecameLogged.AddListener(()=>
			{
				chatPanel.SetActive(true);
				StartCoroutine( checkIfMod());
			});

			phpLogin.OnLoggedOut.AddListener(()=>
			{
				lastMsgID = 0;
				// Destroyed rows are still in the list, hence the null check.
				foreach (MsgBtn b in msgBtns) if (b != null) Destroy(b.gameObject);
				msgBtns.Clear();
				lobbyMail.Clear();
				isMod = false;
				chatPanel.SetActive(false);
			});
		}

		void enableLobbyInputField()
		{
			inputField.gameObject.SetActive(true);
			inputField.Select();
			inputField.ActivateInputField();
		}

		/// <summary>
		/// Adds game, context and room fields to a request; the slug falls back to "tank-off"
		/// without loaded settings, and the room name is empty unless in a room with a non-null
		/// Room.
		/// </summary>
		static void addChatScopeFields(WWWForm form)
		{
			string slug = GameData.s != null && GameData.s.settings != null ? GameData.s.settings.uiSlug : "tank-off";
			bool inRoom = NetworkSession.InRoom;
			string roomName = inRoom && NetworkSession.Room != null ? NetworkSession.Room.Name : "";
			form.AddField("game", UiSlugPaths.Resolve(slug).GameKey);
			form.AddField("context", Zalritor.UI.Chat.ChatScope.ContextFor(inRoom));
			form.AddField("room", Zalritor.UI.Chat.ChatScope.RoomFor(inRoom, roomName));
		}

		static bool enterPressedThisFrame()
		{
			return Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
		}

		/// <summary>
		/// WaitForSeconds uses scaled time, so this loop follows Time.timeScale, while the mail
		/// throttle uses unscaled time.
		/// </summary>
		IEnumerator startLobbyChatUpdater()
		{
			while( true )
			{
				if( phpLogin.logged && phpLogin.s )
				{
					startGetLobbyChat();
					startGetLobbyNicknames();
				}
				else
				{
					if( LegacyLobbyView.Current != null && LegacyLobbyView.Current.tLobbyNicknames != null )
						LegacyLobbyView.Current.tLobbyNicknames.text = "";
				}

				yield return new WaitForSeconds(chatUpdateDelay);
			}
		}

		/// <summary>
		/// Only an exact "true" reply sets isMod and only an exact "chatBanned" sets chatBanned;
		/// any other reply clears both, and a network error leaves both as they were.
		/// </summary>
		IEnumerator checkIfMod()
		{
			if (isMod) yield break;

			WWWForm form = new WWWForm();
			form.AddField("formLogin", phpLogin.formLogin);
			form.AddField("formPassword", phpLogin.formPassword);
			form.AddField("command", "checkIfAdmin");

			UnityWebRequest www = UnityWebRequest.Post(phpLogin.phpChatPath + phpLogin.phpChat, form);
			yield return www.SendWebRequest();

			if (www.hasError())
			{
				print(www.error);
				www.Dispose();
				yield break;
			}

			string response = www.text();
			www.Dispose();

			isMod = response == "true";
			phpLogin.chatBanned = response == "chatBanned";
		}

		/// <summary>
		/// Posts a moderator command with the row's id, login, nickname and text; a local change
		/// follows only on a successful request, and unrecognised commands are still posted but
		/// change nothing here.
		/// </summary>
		public IEnumerator modCmd(MsgBtn msgBtn, string command)
		{
			string phpChat = phpLogin.phpChatPath + phpLogin.phpChat;

			WWWForm form = new WWWForm();
			form.AddField("formLogin", phpLogin.formLogin);
			form.AddField("formPassword", phpLogin.formPassword);
			form.AddField("command", command);
			form.AddField("msgID", msgBtn.id);
			form.AddField("msgLogin", msgBtn.login);
			form.AddField("msgNickname", msgBtn.nickname);
			form.AddField("msgText", msgBtn.msgText);

			print ("command: "+command);

			switch (command)
			{
			case "delete":
				// Sends "1" when the row belongs to the logged-in user and "0" otherwise.
				form.AddField("fromOwner", msgBtn.login == phpLogin.formLogin ? "1" : "0");
				print ("DELETE .. fromOwner="+(msgBtn.login == phpLogin.formLogin));
				break;
			case "kick":
			case "ban":
			case "block":
				// Added before the request, so the login stays blocked locally whatever the reply;
				// getLobbyChat skips every later row from a login in this set.
				if (command == "block") phpLogin.blockedLogins.Add(msgBtn.login);
				break;
			default:
				Debug.LogError("command not recognized: " + command);

				break;
			}



			UnityWebRequest www = UnityWebRequest.Post(phpChat, form);
			yield return www.SendWebRequest();

			if (www.hasError())
			{
				print(phpChat + " : " + www.error + " : " + www.downloadHandler.text);
				www.Dispose();
				yield break;
			}
			www.Dispose();

			switch(command)
			{
				case "delete":
					// Delete removes only this row, while the kick, ban and block branch below
					// removes every shown row from the same login.
					Destroy(msgBtn.gameObject);

					print ("DELETED: " + msgBtn.id + "   msg=" + msgBtn.msgText);

					break;
				case "kick":
				case "ban":
				case "block":
					for( int i = 0; i < msgBtns.Count; ++i )
					{
						if (msgBtns[i] != null && msgBtns[i].login == msgBtn.login)
						{
							Destroy( msgBtns[i].gameObject);
						}
					}

					print(command.ToUpper() + "ED: " + msgBtn.id + "   msg=" + msgBtn.msgText);

					break;
			}
		}

		/// <summary>
		/// The first call shows the input field; a call made while a fetch is running starts
		/// nothing.
		/// </summary>
		public void startGetLobbyChat()
		{

			if( !inputField.isActiveAndEnabled )
			{
				enableLobbyInputField();
			}

			if( !isGettingLobbyChat )
			{
				StartCoroutine( getLobbyChat() );
			}
		}

		IEnumerator getLobbyChat()
		{
			// Leaves before the flag is set, so a disabled chat never leaves it stuck true.
			if (!Game.chatEnabled) yield break;
			while (isGettingLobbyChat) yield return null;
			isGettingLobbyChat = true;

			WWWForm form = new WWWForm();
			form.AddField("formLogin", phpLogin.formLogin);
			form.AddField("formNickname", phpLogin.formNickname);
			form.AddField("command", "getLobbyChat");
			// Send the last message id we have displayed so PHP can return only newer rows.
			form.AddField("lastMsgID", lastMsgID);
			addChatScopeFields(form);

			UnityWebRequest www = UnityWebRequest.Post(phpLogin.phpChatPath + phpLogin.phpChat, form);
			yield return www.SendWebRequest();

			if (www.hasError())
			{
				print(www.error + ":" + www.downloadHandler.text);
			}
			else if (www.text() != "Nothing New")
			{
				string fullChatHistory = www.text();

				ChatData[] data = null;

				// On a parse failure the raw body is printed and the flag cleared, and the mail
				// poll is skipped this round.
				try
				{
					data = JsonHelper.FromJson<ChatData>(fullChatHistory);
				}
				catch
				{
					print(fullChatHistory);
					isGettingLobbyChat = false;
					www.Dispose();
					yield break;
				}

				foreach (ChatData datum in data)
				{
					// Advances for blocked rows too, so they are not requested again; rows 41, 42
					// (blocked) and 43 leave lastMsgID at 43 with two new buttons.
					lastMsgID = datum.id;

					if (!phpLogin.blockedLogins.Contains(datum.login))
					{
						GameObject go = Instantiate(msgBtnPrefab);
						// Passing false keeps the prefab's local layout instead of its world
						// position.
						go.transform.SetParent(msgBtnContainer.transform, false);
						go.transform.localScale = Vector3.one;

						Text t = go.transform.Find("Msg").GetComponent<Text>();
						t.text = datum.msg;

						MsgBtn 	msgBtn 	= go.GetComponent<MsgBtn>();
						msgBtns.Add(msgBtn);

						msgBtn.id 			= datum.id;
						msgBtn.login 		= datum.login;
						msgBtn.nickname 	= datum.nickname;
						msgBtn.msgText		= datum.msg;
						msgBtn.ban 			= datum.ban;

						// Missing translation fields become empty strings, and the integer flags
						// count as true only when they equal 1.
						msgBtn.msgEn 		= datum.msgEn ?? "";
						msgBtn.lang 		= datum.lang ?? "";
						msgBtn.translated 	= datum.translated == 1;
						msgBtn.isModAuthor 	= datum.isModAuthor == 1;
					}
				}
			}

			www.Dispose();
			isGettingLobbyChat = false;

			// Keep private mail in step with public chat.
			if (!isGettingLobbyMail && Time.unscaledTime >= lobbyMailPollAt)
				StartCoroutine(getLobbyMail());
		}

		IEnumerator getLobbyMail()
		{
			// Both early exits happen before the flag is set, so they never block later polls.
			if (!Game.chatEnabled) yield break;
			if (string.IsNullOrEmpty(phpLogin.formLogin) || string.IsNullOrEmpty(phpLogin.formPassword)) yield break;
			isGettingLobbyMail = true;
			// Set when the request starts, so the 8 seconds count from the start, not the reply.
			lobbyMailPollAt = Time.unscaledTime + 8f;

			WWWForm form = new WWWForm();
			form.AddField("formLogin", phpLogin.formLogin);
			form.AddField("formPassword", phpLogin.formPassword);
			form.AddField("command", "getLobbyMail");

			UnityWebRequest www = UnityWebRequest.Post(phpLogin.phpChatPath + phpLogin.phpChat, form);
			yield return www.SendWebRequest();

			if (!www.hasError())
			{
				string response = www.text();
				// An empty, "Nothing New" or "dberror" reply keeps the previous mail list
				// unchanged.
				if (!string.IsNullOrEmpty(response) && response != "Nothing New" && !response.StartsWith("dberror"))
				{
					try
					{
						LobbyMailData[] rows = JsonHelper.FromJson<LobbyMailData>(response);
						if (rows != null)
						{
							// The list is replaced only after a successful non-null parse; null
							// rows are skipped and null fields become empty strings.
							lobbyMail.Clear();
							foreach (LobbyMailData d in rows)
							{
								if (d != null)
								{
									lobbyMail.Add(new LobbyMailRow
									{
										Id = d.id ?? "",
										FromLogin = d.fromLogin ?? "",
										FromNickname = d.fromNickname ?? "",
										Msg = d.msg ?? "",
										Created = d.created ?? ""
									});
								}
							}
						}
					}
					catch
					{
						// A parse failure keeps whatever list was there before.
						print("getLobbyMail parse fail: " + response);
					}
				}
			}

			www.Dispose();
			isGettingLobbyMail = false;
		}

		public void MarkLobbyMailRead(string mailIds)
		{
			// The id string is passed through as one field; the reply is ignored and lobbyMail is
			// not changed here.
			if (string.IsNullOrWhiteSpace(mailIds)) return;
			StartCoroutine(markLobbyMailRead(mailIds));
		}

		IEnumerator markLobbyMailRead(string mailIds)
		{
			WWWForm form = new WWWForm();
			form.AddField("formLogin", phpLogin.formLogin);
			form.AddField("formPassword", phpLogin.formPassword);
			form.AddField("command", "markLobbyMailRead");
			form.AddField("mailIds", mailIds);

			UnityWebRequest www = UnityWebRequest.Post(phpLogin.phpChatPath + phpLogin.phpChat, form);
			yield return www.SendWebRequest();
			www.Dispose();
		}

		/// <summary>
		/// The refresh at the end runs even when the send failed, and it waits for any fetch
		/// already running.
		/// </summary>
		IEnumerator sendLobbyChat ()
		{
			WWWForm form = new WWWForm();
			form.AddField("command", 			"sendLobbyChat");
			form.AddField("formLogin", 			phpLogin.formLogin);
			form.AddField("formNickname",		phpLogin.formNickname);
			// True on every platform except WebGL, so the version reads "PC-" followed by the
			// display version there and "WebGL-" otherwise.
			bool 	isPC 						= Application.platform != RuntimePlatform.WebGLPlayer;
			form.AddField("gameVersion",		(isPC?"PC":"WebGL")+"-"+Game.displayVersion);

			form.AddField("myMessagesTxt",		myMsg);
			addChatScopeFields(form);

			UnityWebRequest www = UnityWebRequest.Post(phpLogin.phpChatPath + phpLogin.phpChat, form);
			yield return www.SendWebRequest();

			if (www.hasError())
			{
				print(www.error + ":" + www.text());
			}
			www.Dispose();

			StartCoroutine(getLobbyChat());
		}

		public void startAddLobbyPlayer()
		{
			// Unity's overloaded null check is true for a destroyed component, so a late call only
			// logs instead of starting a coroutine.
			if (this == null)
			{
				print("WARNING: mgChat does not exist!");
				return;
			}

			if (Game.chatEnabled) StartCoroutine(addLobbyPlayer());
		}

		IEnumerator addLobbyPlayer()
		{
			WWWForm form = new WWWForm();
			form.AddField("formLogin", phpLogin.formLogin);
			form.AddField("formNickname",	phpLogin.formNickname);
			form.AddField("command", "addLobbyPlayer");

			UnityWebRequest www = UnityWebRequest.Post(phpLogin.phpChatPath + phpLogin.phpChat, form);
			yield return www.SendWebRequest();

			if (www.hasError())
			{
				print("www.error:" + www.error + " : " + www.text());
				www.Dispose();
				yield break;
			}
			www.Dispose();

			// Once registration succeeds, nicknames and chat are refreshed at once instead of
			// waiting for the next tick.
			startGetLobbyNicknames();
			startGetLobbyChat();
		}

		public void startGetLobbyNicknames()
		{
			StartCoroutine(getLobbyNicknames());
		}

		IEnumerator getLobbyNicknames()
		{
			WWWForm form = new WWWForm();
			form.AddField("formLogin", phpLogin.formLogin);
			form.AddField("formNickname",	phpLogin.formNickname);
			form.AddField("command", "getLobbyNicknames");

			UnityWebRequest www = UnityWebRequest.Post(phpLogin.phpChatPath + phpLogin.phpChat, form);
			yield return www.SendWebRequest();

			if (www.hasError())
			{
				print("www.error:" + www.error);
				www.Dispose();
				yield break;
			}

			string response = www.text();
			www.Dispose();

			// The reply is split on '~'; "Ann Lee~Bob~" gives "Ann Lee", "Bob" and an empty last
			// piece, which stays in lobbyNicknames.
			lobbyNicknames = response.Split("~"[0]);
			string all = "";

			if (lobbyNicknames.Length > 0)
			{
				for (int i = 0; i < lobbyNicknames.Length; ++i)
				{
					if (lobbyNicknames[i].Length > 0)
					{
						// Empty pieces are skipped and spaces become underscores, so that example
						// shows "Ann_Lee" and "Bob", one per line.
						all += Regex.Replace(lobbyNicknames[i], " ", "_") + "\n";
					}
				}
			}

			if (LegacyLobbyView.Current != null && LegacyLobbyView.Current.tLobbyNicknames != null)
				LegacyLobbyView.Current.tLobbyNicknames.text = all;

		}

		public void startRemoveLobbyPlayer()
		{
			if (!isRemovedFromLobby)
			{
				// The latch is set even when the component is already destroyed and no request
				// goes out.
				isRemovedFromLobby = true;
				if (this != null) StartCoroutine(removeLobbyPlayer());
			}
		}

		IEnumerator removeLobbyPlayer()
		{
			WWWForm form = new WWWForm();
			form.AddField("formLogin", phpLogin.formLogin);
			form.AddField("command", "removeLobbyPlayer");

			UnityWebRequest www = UnityWebRequest.Post(phpLogin.phpChatPath + phpLogin.phpChat, form);
			yield return www.SendWebRequest();

			if (www.hasError())
			{
				print("www.error:" + www.error);
				www.Dispose();
				yield break;
			}
			www.Dispose();
		}

		void SendChat()
		{
			string chatInput = inputField.text;
			// Cleared before sending, so the field is empty while the request is in flight.
			inputField.text = "";
			SendChatText(chatInput);
		}

		/// <summary>Send a line through the same path as Enter.</summary>
		public void SendChatText(string chatInput)
		{
			if (string.IsNullOrEmpty(chatInput) || chatInput.Length <= 0) return;

			// StartCoroutine runs sendLobbyChat up to its first yield right away, and it builds
			// its form there, so two quick sends each carry their own text in myMsg.
			chatInput = Zalritor.UI.Chat.ChatCore.Sanitize(chatInput);
			myMsg = Zalritor.UI.Chat.ChatCore.FormatLobby(phpLogin.formLogin, phpLogin.curLevel, phpLogin.formNickname, chatInput);
			StartCoroutine(sendLobbyChat());
		}

		/// <summary>Moderator DELETE/KICK/BAN/BLOCK on the message with that chat id.</summary>
		public void ModActionById(string msgId, string command)
		{
			// A non-numeric id, or an id with no live row, sends nothing.
			if (string.IsNullOrEmpty(msgId) || msgBtns == null) return;
			int id;
			if (!int.TryParse(msgId, out id)) return;
			MsgBtn target = null;
			for (int i = 0; i < msgBtns.Count; ++i)
			{
				if (msgBtns[i] != null && msgBtns[i].id == id) { target = msgBtns[i]; break; }
			}
			if (target == null) return;
			StartCoroutine(modCmd(target, command));
		}

		/// <summary>Moderator action on the first message row from that login.</summary>
		public void ModActionByLogin(string login, string command)
		{
			if (string.IsNullOrEmpty(login) || msgBtns == null) return;
			MsgBtn target = null;
			for (int i = 0; i < msgBtns.Count; ++i)
			{
				if (msgBtns[i] != null && msgBtns[i].login == login) { target = msgBtns[i]; break; }
			}
			if (target == null) return;
			StartCoroutine(modCmd(target, command));
		}

		/// <summary>
		/// A position at or above 0.999, the top, is replaced by the last position below it; if the
		/// user was at 0.4 and new rows push the view to 1.0, it goes back to 0.4.
		/// </summary>
		public void constrainScrollbar()
		{
			// Forced before reading and after writing, so the position reflects the layout with
			// any newly added rows.
			Canvas.ForceUpdateCanvases();

			if (scrollRect.verticalNormalizedPosition >= 0.999f)
			{
				scrollRect.verticalNormalizedPosition = lastScrollPos;
			}
			else
			{
				lastScrollPos = scrollRect.verticalNormalizedPosition;
			}

			Canvas.ForceUpdateCanvases();
		}

		IEnumerator delayedConstrainScrollbar()
		{
			constrainScrollbar();
			// The second pass runs after this frame's layout rebuild, catching rows added during
			// the frame.
			yield return new WaitForEndOfFrame();
			constrainScrollbar();
		}

		public void startDelayedConstrainScrollbar()
		{
			StartCoroutine(delayedConstrainScrollbar());
		}

		void Update()
		{
			// Runs every frame, so the position check happens twice each frame.
			startDelayedConstrainScrollbar();

			if (enterPressedThisFrame())
			{
				if (!inputField.isFocused)
				{
					inputField.Select();
					inputField.ActivateInputField();
				}

				// Enter on an empty field only focuses it; a non-empty field is sent and cleared.
				inputHadText = inputField.text.Length > 0;

				if (inputHadText)
				{
					SendChat();
				}
			}

			// Updated every frame from the field's current focus.
			Game.s.isChatFocused = inputField.isFocused;
		}
	}

	/// <summary>
	/// A click passes the index of the button's parent among its siblings, so each button's row
	/// position picks the stat; the empty OnSelect skips Selectable's selected-state handling.
	/// </summary>
	public class UpgradeBtn : Button
	{
		void Start()
		{
			onClick.AddListener(() => UpgradesUI.s.change(this, transform.parent.GetSiblingIndex()));
		}

		public override void OnSelect(UnityEngine.EventSystems.BaseEventData eventData) { }
	}

	public class UpgradesUI : MonoBehaviour
	{
		/// <summary>
		/// Used only when uiSlug is "air-wars", and the cost panel must have exactly this many
		/// rows.
		/// </summary>
		private static readonly string[] AirWarsStatNames =
		{
			"Speed",
			"Gun Damage",
			"Gun Reload",
			"Armor",
			"Armor Regen",
			"Turbo Power",
			"Turbo Recharge"
		};

		public AudioClip upgradeSnd;
		[SerializeField] Text totalBucks;
		[SerializeField] Sprite[] dotsImgs;

		[SerializeField] GameObject plusMinusPanel;
		[SerializeField] GameObject costsPanel;
		[SerializeField] GameObject dotsPanel;

		bool airWarsLabelsReady;

		public static UpgradesUI s;

		void Awake()
		{
			s = this;
		}

		void Start()
		{
			// A zero-delay Invoke defers updateView rather than running it inside Start.
			Invoke("updateView", 0f);
			GameEventRaiser.s?.RaiseGarageReady();
		}

		/// <summary>
		/// Stat numbers are 1-based while panel children are 0-based, so stat i uses child i-1 of
		/// the dots, costs and plus/minus panels, and dotsImgs must have an entry for every
		/// reachable level.
		/// </summary>
		public void updateView()
		{
			EnsureAirWarsStatLabels();
			totalBucks.text = "$" + phpLogin.curMotorBucks.Commas();

			int[] curUpgrades = new int[Game.totalUpgrades];

			for (int i = 1; i <= Game.totalUpgrades; ++i)
			{
				int curLvl = phpLogin.getUpgradePref(Game.chosenCarNum, i);
				curUpgrades[i-1] = curLvl;
			}

			for (int i = 1; i <= Game.totalUpgrades; ++i)
			{
				int curLvl = curUpgrades[i-1];

				dotsPanel.transform.GetChild(i-1).GetComponent<Image>().sprite = dotsImgs[curLvl];

				int buyCost = Game.costForUpgrade(curLvl);
				int sellCost = curLvl > 0 ? Game.costForUpgrade(curLvl-1) : 0;

				string cost = "$"+buyCost;
				// At the level cap the price text becomes "Maxed".
				if (curLvl >= GameData.s.settings.maxUpgradeLevelPerStat) cost = "Maxed";

				costsPanel.transform.GetChild(i-1).GetComponent<Text>().text = cost;

				// Child 0 (minus) shows above level 0; child 1 (plus) shows only when the price is
				// affordable and the stat is below the cap.
				plusMinusPanel.transform.GetChild(i-1).GetChild(0).gameObject.SetActive(curLvl > 0);
				plusMinusPanel.transform.GetChild(i-1).GetChild(1).gameObject.SetActive(phpLogin.curMotorBucks >= buyCost && curLvl < GameData.s.settings.maxUpgradeLevelPerStat);
			}
		}

		void EnsureAirWarsStatLabels()
		{
			// Returns without latching while settings are not loaded, so a later call retries;
			// every other outcome below latches.
			if (airWarsLabelsReady || GameData.s == null || GameData.s.settings == null)
				return;

			if (GameData.s.settings.uiSlug != "air-wars")
			{
				airWarsLabelsReady = true;
				return;
			}

			if (costsPanel == null || costsPanel.transform.childCount != AirWarsStatNames.Length)
			{
				Debug.LogError("[Garage] Air Wars upgrade cost rows do not match the seven stat labels.");
				airWarsLabelsReady = true;
				return;
			}

			for (int i = 0; i < AirWarsStatNames.Length; ++i)
			{
				Text costText = costsPanel.transform.GetChild(i).GetComponent<Text>();
				if (costText == null)
				{
					Debug.LogError($"[Garage] Missing cost text for Air Wars upgrade {i}.");
					airWarsLabelsReady = true;
					return;
				}

				// An existing label is reused and renamed, so repeated calls never add duplicates.
				Transform existing = costText.transform.Find("StatLabel");
				if (existing != null)
				{
					Text existingText = existing.GetComponent<Text>();
					if (existingText != null)
						existingText.text = AirWarsStatNames[i];
					continue;
				}

				// Anchored to the right edge of the cost text with its pivot on the left, it sits
				// 12 units to the right, 220 wide and full height, with the cost text's font;
				// raycastTarget is off so it does not take clicks.
				GameObject labelObject = new GameObject("StatLabel", typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
				RectTransform label = labelObject.GetComponent<RectTransform>();
				label.SetParent(costText.rectTransform, false);
				label.anchorMin = new Vector2(1f, 0f);
				label.anchorMax = new Vector2(1f, 1f);
				label.pivot = new Vector2(0f, 0.5f);
				label.anchoredPosition = new Vector2(12f, 0f);
				label.sizeDelta = new Vector2(220f, 0f);

				Text labelText = labelObject.GetComponent<Text>();
				labelText.font = costText.font;
				labelText.fontSize = costText.fontSize;
				labelText.fontStyle = costText.fontStyle;
				labelText.color = costText.color;
				labelText.alignment = TextAnchor.MiddleLeft;
				labelText.raycastTarget = false;
				labelText.text = AirWarsStatNames[i];
			}

			airWarsLabelsReady = true;
		}

		public void change(Button btn, int index)
		{
			bool isMinus = false;
			bool isPlus = false;

			if (btn)
			{
				// The name is checked for "minus" first, so a name containing both words sells; a
				// name with neither does nothing.
				isMinus = btn.name.ToLower().Contains("minus");
				isPlus = btn.name.ToLower().Contains("plus");
			}

			if (isMinus) SellUpgrade(index);
			else if (isPlus)  BuyUpgrade(index);
		}

		/// <summary>
		/// The index becomes 1-based; a purchase at level 2 charges costForUpgrade(2) and stores 3
		/// under login.car.stat, and the view and bridge refresh even when nothing was bought.
		/// </summary>
		public void BuyUpgrade(int index)
		{
			index += 1;

			int curLvl = phpLogin.getUpgradePref(Game.chosenCarNum, index);
			int buyCost = Game.costForUpgrade(curLvl);

			if (phpLogin.curMotorBucks >= buyCost && curLvl < GameData.s.settings.maxUpgradeLevelPerStat)
			{
				PlayerPrefs.SetInt(phpLogin.formLogin+"."+Game.chosenCarNum.ToString()+"."+index.ToString(), curLvl+1);

				phpLogin.curMotorBucks -= buyCost;

				if (upgradeSnd != null)
				{
					AudioSource.PlayClipAtPoint(upgradeSnd, Camera.main.transform.position);
				}
			}

			updateView();
			if (Zalritor.UI.GarageUIBridge.s) Zalritor.UI.GarageUIBridge.s.PublishNow();
		}

		public void SellUpgrade(int index)
		{
			index += 1;

			int curLvl = phpLogin.getUpgradePref(Game.chosenCarNum, index);

			if (curLvl > 0)
			{
				string key = phpLogin.formLogin+"."+Game.chosenCarNum.ToString()+"."+index.ToString();
				// The refund is costForUpgrade(curLvl-1), the price paid to reach this level;
				// selling at level 3 returns costForUpgrade(2), what buying charged at level 2.
				int buyCost = Game.costForUpgrade(curLvl-1);

				PlayerPrefs.SetInt(key, curLvl - 1);

				phpLogin.curMotorBucks += buyCost;

				if (upgradeSnd != null)
				{
					AudioSource.PlayClipAtPoint(upgradeSnd, Camera.main.transform.position);
				}
			}

			updateView();
			if (Zalritor.UI.GarageUIBridge.s) Zalritor.UI.GarageUIBridge.s.PublishNow();
		}
	}

	/// <summary>
	/// Garage load helpers.
	/// </summary>
	public static class GarageMapLoad
	{
		public static void RequestChosenMap()
		{
			LoadChosenMapSafe();
		}

		/// <summary>
		/// Always false.
		/// </summary>
		public static bool ShouldRequestCrazyMidgameAd()
		{
			return false;
		}

		/// <summary>
		/// Loads the chosen map through MainMenu when present, otherwise enters its scene directly.
		/// </summary>
		public static void LoadChosenMapSafe()
		{
			// Hidden before any load path, so it also runs on the path that only logs an error.
			Zalritor.UI.WebGLOverlayVisibility.Hide();

			if (MainMenu.s != null)
			{
				MainMenu.s.loadChosenMap();
				return;
			}

			MapInfo map = GameData.s != null ? GameData.s.choices.chosenMap : null;
			if (map != null && !string.IsNullOrEmpty(map.name))
			{
				SceneRouter.Enter(map.name);
				return;
			}

			Debug.LogError("[Garage] cannot load map: MainMenu and chosenMap are missing.");
		}
	}
}
