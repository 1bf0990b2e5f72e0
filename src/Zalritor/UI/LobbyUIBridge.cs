/*
 * Keeps the lobby web overlay in sync with game state and carries out the commands that overlay
 * sends back. On each publish tick BeforePublishTick first runs throttled background work
 * (profile-media hydration, friend refresh, room-presence advertising, chat-thread summaries),
 * then PublishFrame stages dozens of keyed JSON fragments into one frame and flushes it through
 * Transport. Inbound JSON arrives in HandleCommand, which routes each command name to a handler;
 * handlers change game or social state, set the shared _socialToast, and usually call PublishNow
 * so the overlay sees the result at once. Social state that belongs to one account lives in
 * private fields and is wiped by ClearAccountScopedSocialState on logout. Start must run before
 * anything is published, because it assigns Transport and wires the event sources.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using SOA;
using Zalritor;
using Zalritor.Core;
using Zalritor.Core.Keys;
using Zalritor.Core.Math;
using Zalritor.Net;
using Zalritor.Net.Nakama;
using Zalritor.QA;
using Zalritor.UI;
using Zalritor.UI.Chat;
using NetworkPlayer = Zalritor.Net.NetworkPlayer;

namespace Zalritor.UI
{
    /// <summary>
    /// Game-side bridge for the lobby UI overlay: stages lobby state for the
    /// web renderer and dispatches the commands it sends back.
    /// </summary>
    public class LobbyUIBridge : UiBridgeBase
    {
        /// <summary>
        /// Assigned in Awake to the most recently awakened instance; other code uses it to reach
        /// public members such as RequestPortalInstantMultiplayer and HandleCommand without holding
        /// a reference.
        /// </summary>
        public static LobbyUIBridge s;

        /// <summary>
        /// Read only once, in Start, through ShouldHideLegacyCanvas; toggling it afterwards changes
        /// nothing until Start runs again on a new instance.
        /// </summary>
        [Tooltip("Hide the legacy lobby canvas via CanvasGroup "
               + "when the React overlay owns lobby chrome (default ON). "
               + "No-ops in the Editor when UWB is disabled (UWB_DESKTOP_UI_DISABLE=1) "
               + "so Game View is not a black screen. Emergency rollback: set env "
               + "LOBBY_LEGACY_CANVAS=1 or uncheck this field. Never SetActive(false) — "
               + "scripts on the canvas must keep running.")]
        public bool hideLegacyCanvas = true;

        /// <summary>
        /// When left null, Start skips both hiding and restoring, and ExemptFromLegacyHide returns
        /// early, so the legacy canvas is left exactly as the scene authored it.
        /// </summary>
        [Tooltip("Canvas root to hide when the ReactUI overlay is active (WebGL builds only).")]
        public Canvas legacyCanvas;

        /// <summary>
        /// Matched by exact GameObject name against every descendant of legacyCanvas, inactive ones
        /// included, and the first match wins; an empty value skips the exemption entirely.
        /// </summary>
        [Tooltip("Child of the legacy canvas kept VISIBLE while the rest is hidden — "
               + "the lobby backdrop. It shares Canvas-Lobby with the legacy chrome, so "
               + "the canvas-wide alpha-0 would otherwise black out the whole screen "
               + "behind the React overlay. Exempted via a CanvasGroup with "
               + "ignoreParentGroups. Clear to hide everything.")]
        public string legacyBackdropName = "Panel_BG";

        /// <summary>
        /// The constructor argument 8 is passed to the queue; OnRoomInviteReceived reads the
        /// dropped invite that Enqueue reports to tell the player an older pending invite was
        /// replaced.
        /// </summary>
        private readonly LobbyInviteQueue _inviteQueue = new LobbyInviteQueue(8);
        /// <summary>
        /// Friends picked for the next room: OnAddTeamFriend caps this at 4 entries and rejects a
        /// user id already present (ordinal match), InvitePartyAfterRoomCreated invites each one,
        /// and a decline message removes the sender.
        /// </summary>
        private readonly List<PartySlot> _partySlots = new List<PartySlot>();
        /// <summary>
        /// Empty means the display nickname stands in as the team name wherever one is shown or
        /// sent; a non-empty value is trimmed, capped at 24 characters and persisted under the
        /// LobbyTeamName PlayerPrefs key.
        /// </summary>
        private string _teamName = "";
        /// <summary>
        /// Unscaled-time deadline for the next friends refresh; 0 makes the next logged-in tick
        /// refresh immediately, which is why logout resets it.
        /// </summary>
        private float _nextFriendsRefresh;
        /// <summary>
        /// Single toast slot shared by every social handler, so the latest writer wins;
        /// StageFriends publishes it as lobby.social.toast, with null sent as an empty string.
        /// </summary>
        private string _socialToast;
        /// <summary>
        /// TryClaim lets hydration run once per login, so MaybeHydrateProfileMedia does not refetch
        /// on every tick; clearing it on logout allows the next account to hydrate.
        /// </summary>
        private readonly ProfileMediaHydrationGate _profileMediaHydrationGate = new ProfileMediaHydrationGate();
        /// <summary>
        /// Holds messages for every conversation at once, oldest first, capped at 50 rows by
        /// AddDirectMessage; DirectMessagesJson later filters them down to the active friend.
        /// </summary>
        private readonly List<DirectMessageRow> _directMessages = new List<DirectMessageRow>();
        /// <summary>
        /// Mail ids already merged into _directMessages, kept apart from the rows themselves so a
        /// mail trimmed by the 50-row cap is still remembered as merged.
        /// </summary>
        private readonly HashSet<string> _mergedMailIds = new HashSet<string>();
        /// <summary>
        /// Conversation key for the open DM thread: a social user id, or the lobby-mail prefix plus
        /// a sender login; empty makes DirectMessagesJson return an empty array.
        /// </summary>
        private string _activeDirectFriendId = "";
        /// <summary>
        /// May briefly hold a data: URL preview while an upload is pending; null or empty makes
        /// StagePlayer fall back to the portal identity picture.
        /// </summary>
        private string _avatarUrl;
        private string _bannerUrl;
        /// <summary>
        /// Set from hydration or from a banner upload result and staged as
        /// player.bannerUnderReview.
        /// </summary>
        private bool _bannerUnderReview;
        /// <summary>
        /// Blocks starting a second upload while one is pending; the upload callback clears it only
        /// when its request id is still current, and logout clears it directly.
        /// </summary>
        private bool _profileMediaUploadInFlight;
        /// <summary>
        /// Bumped by each upload and by logout; upload and hydration callbacks capture the value at
        /// start and discard their result if it has changed since, so a late response cannot
        /// overwrite newer or next-account state.
        /// </summary>
        private int _profileMediaUploadRequestId;
        /// <summary>
        /// True while a DM thread rather than public chat is open; drives lobby.chatSurface and
        /// lobby.dmActive and can be switched on by incoming staff mail.
        /// </summary>
        private bool _dmActive;

        /// <summary>
        /// A non-blank value wins in ResolveProfileMediaEndpoint; otherwise the endpoint is
        /// phpLogin.phpPath with profileMedia.php appended.
        /// </summary>
        [Tooltip("Optional absolute profile-media endpoint. Leave empty to use "
               + "the active PHP game path plus profileMedia.php.")]
        public string profileMediaEndpoint = "";
        /// <summary>
        /// -1 is a sentinel meaning no level seen yet, so the first publish after start or logout
        /// records the level without playing the level-up sound.
        /// </summary>
        private int _lastPublishedLevel = -1;

        /// <summary>
        /// Unscaled-time deadline checked by MaybePublishRoomPresence, which advances it by 2
        /// seconds each time it passes.
        /// </summary>
        private float _nextRoomPresencePublish;

        /// <summary>Skips redundant SetRoomPresence writes every 2s while still refreshing friend rooms.</summary>
        private string _lastAdvertisedRoomId;

        /// <summary>
        /// Paired with _lastAdvertisedRoomId; presence is rewritten only when either value changes.
        /// </summary>
        private string _lastAdvertisedMapName;
        // Kick wire event code — must match TeamSticky.REMOVE_TEAM_MEMBER_EVENT.
        private const byte RemoveTeamMemberEventCode = 198;

        /// <summary>
        /// User ids seen online in the previous StageFriends pass, used to detect friends who just
        /// came online.
        /// </summary>
        private HashSet<string> _onlineFriendIds = new HashSet<string>();
        /// <summary>
        /// Stays false until a friends snapshot reports Loaded, so the initial flood of online
        /// friends does not play a sound for each one.
        /// </summary>
        private bool _friendsJuiceInitialized;

        /// <summary>
        /// PhaseLogin also serves as the "login" command name in HandleCommand and as the fallback
        /// mode in OnSetLoginMode.
        /// </summary>
        private const string PhaseLogin = "login";
        private const string PhaseLobby = "lobby";
        private const string PhaseGarage = "garage";
        /// <summary>
        /// These fixed URLs still go through OpenUrlAllowlist in OpenBrariviaUrl before anything is
        /// opened.
        /// </summary>
        private const string BrariviaOAuthGoogleUrl = "https://brarivia.example/?auth=google";
        private const string BrariviaOAuthDiscordUrl = "https://brarivia.example/?auth=discord";
        private const string BrariviaProfileUrl = "https://brarivia.example/profile";
        /// <summary>
        /// Lobby-mail conversations use this prefix plus the sender login as their user id, so they
        /// never collide with social-provider user ids in _directMessages.
        /// </summary>
        private const string LobbyMailUserIdPrefix = "modmail:";
        /// <summary>
        /// Holds chat-thread view state and reply counts; StageChat and OnOpenChatThread read it,
        /// and the thread commands drive its coroutines.
        /// </summary>
        private readonly LobbyChatThreads _chatThreads = new LobbyChatThreads();
        /// <summary>
        /// Unscaled-time deadline for the next thread-summary refresh; reset to 0 on logout.
        /// </summary>
        private float _nextThreadSummaryRefresh;

        /// <summary>
        /// Resolves the session id from the settings' uiSlug, falling back to the literal slug
        /// "tank-off" when GameData or its settings are not loaded yet.
        /// </summary>
        protected override string SessionId =>
            UiSlugPaths.Resolve(GameData.s != null && GameData.s.settings != null
                ? GameData.s.settings.uiSlug : "tank-off").SessionId;

        /// <summary>Number of rooms currently visible in the last publish.</summary>
        public int LastRoomCount { get; private set; }

        /// <summary>
        /// Sets the singleton before base.Awake, so anything the base class triggers during Awake
        /// can already reach this instance through s.
        /// </summary>
        protected override void Awake() {
            s = this;
            base.Awake();
        }

        private void Start() {
            // Outside the Editor, a build without the React UI enabled disables this component and
            // stops here, so no events are wired and nothing is published.
            if (!Application.isEditor && !ReactUiSystem.EnabledInBuilds) {
                enabled = false;
                return;
            }
            // Transport must be set before the PublishNow at the end of Start; PublishAll returns
            // without staging anything while it is null.
            Transport = WebGLPageTransport.s;
            // With the React overlay live (the WebGL default), the legacy IMGUI-driven
            // lobby canvas must not paint over it — but the lobby BACKDROP must stay.
            // Hide the canvas with a CanvasGroup, NEVER SetActive(false), so scripts on
            // it keep running; the backdrop child is exempted with its own CanvasGroup.
            if (legacyCanvas != null) {
                // The hide-or-restore choice is made once here; RestoreLegacyCanvas also adds a
                // CanvasGroup if none exists, so the canvas ends up with one in both branches.
                if (ShouldHideLegacyCanvas()) HideLegacyCanvas();
                else RestoreLegacyCanvas();
            }
            // Each subscription here has a matching removal in OnDestroy, so a destroyed bridge
            // stops receiving invites and messages.
            SocialProvider.Current.RoomInviteReceived += OnRoomInviteReceived;
            SocialProvider.Current.DirectMessageReceived += OnDirectMessageReceived;
            // Logging out wipes invites, DMs, profile media and timers so nothing from the
            // previous account leaks into the next session.
            phpLogin.OnLoggedOut.AddListener(ClearAccountScopedSocialState);

            // Creates the shared callback-target set on first use, then adds this GameObject;
            // OnDestroy removes it again.
            if (NetworkSession.CallbackTargets == null)
                NetworkSession.CallbackTargets = new HashSet<GameObject>();
            NetworkSession.CallbackTargets.Add(gameObject);

            // Restore team name from PlayerPrefs (offline-safe).
            _teamName = PlayerPrefs.GetString("LobbyTeamName", "");

            // First full frame, so the overlay has phase, auth and room data without waiting for
            // the first publish tick.
            PublishNow();
        }

        /// <summary>
        /// Mirrors the wiring in Start; the null-conditional on CallbackTargets covers a set that
        /// was never created.
        /// </summary>
        void OnDestroy() {
            SocialProvider.Current.RoomInviteReceived -= OnRoomInviteReceived;
            SocialProvider.Current.DirectMessageReceived -= OnDirectMessageReceived;
            phpLogin.OnLoggedOut.RemoveListener(ClearAccountScopedSocialState);
            NetworkSession.CallbackTargets?.Remove(gameObject);
        }

        /// <summary>
        /// Resets every account-scoped field to its initial value. Incrementing
        /// _profileMediaUploadRequestId rather than resetting it makes any upload or hydration
        /// callback still in flight see a mismatched id and drop its result. Zeroed deadlines make
        /// the next tick refresh friends, presence and threads at once. _teamName is not cleared
        /// here, so the saved team name carries over to the next account on this device.
        /// </summary>
        private void ClearAccountScopedSocialState() {
            _inviteQueue.Clear();
            _directMessages.Clear();
            _mergedMailIds.Clear();
            _activeDirectFriendId = "";
            _dmActive = false;
            _socialToast = null;
            _avatarUrl = null;
            _bannerUrl = null;
            _bannerUnderReview = false;
            _partySlots.Clear();
            _profileMediaUploadInFlight = false;
            _profileMediaUploadRequestId++;
            _profileMediaHydrationGate.Clear();
            _onlineFriendIds.Clear();
            _friendsJuiceInitialized = false;
            _lastPublishedLevel = -1;
            _lastAdvertisedRoomId = null;
            _lastAdvertisedMapName = null;
            _nextFriendsRefresh = 0f;
            _nextRoomPresencePublish = 0f;
            _nextThreadSummaryRefresh = 0f;
            _chatThreads.Clear();
            InvalidatePublishedState();
        }

        /// <summary>
        /// Runs the throttled background steps before each publish; each one checks its own
        /// deadline or gate, so most ticks do almost nothing here.
        /// </summary>
        protected override void BeforePublishTick() {
            MaybeHydrateProfileMedia();
            MaybeRefreshFriends();
            MaybePublishRoomPresence();
            MaybeRefreshChatThreads();
        }

        /// <summary>When thread view is open, pull reply summaries for inline chat rows.</summary>
        private void MaybeRefreshChatThreads() {
            // Runs whenever logged in, not only while a thread is open; the deadline is pushed 5
            // seconds ahead before the coroutine starts, so each passing tick begins at most one
            // refresh, and PublishNow runs as its completion callback.
            if (!phpLogin.logged) return;
            if (Time.unscaledTime < _nextThreadSummaryRefresh) return;
            _nextThreadSummaryRefresh = Time.unscaledTime + 5f;
            StartCoroutine(_chatThreads.RefreshSummaries(PublishNow));
        }

        /// <summary>
        /// Fetches the stored avatar and banner for a registered account, once per login thanks to
        /// the hydration gate. Both the login and the request id are captured before the fetch so
        /// the callback can tell whether the account or an upload has moved on in the meantime.
        /// </summary>
        private void MaybeHydrateProfileMedia() {
            string login = phpLogin.formLogin;
            if (!phpLogin.IsRegisteredAccount) return;
            if (!ProfileMediaUpload.CanHydrate(phpLogin.logged, false, login)) return;
            if (!_profileMediaHydrationGate.TryClaim(login)) return;
            int stateRequestId = _profileMediaUploadRequestId;
            StartCoroutine(ProfileMediaUpload.Fetch(
                ResolveProfileMediaEndpoint(),
                login,
                (result) => {
                    // A logout or a new upload bumps the request id, and a login change means the
                    // result belongs to another account; either way the stale fetch result is
                    // ignored.
                    if (stateRequestId != _profileMediaUploadRequestId) return;
                    if (!string.Equals(login, phpLogin.formLogin, StringComparison.Ordinal)) return;
                    if (result == null || !result.Ok) return;
                    _avatarUrl = result.AvatarUrl;
                    // The owner banner URL is preferred over the public banner URL, so the owner
                    // can see a banner that is still under review.
                    _bannerUrl = result.OwnerBannerUrl ?? result.BannerUrl;
                    _bannerUnderReview = result.BannerUnderReview;
                    PublishNow();
                },
                phpLogin.scoreKey,
                phpLogin.scoreKeyExp));
        }

        /// <summary>
        /// Every publish sends the full lobby frame; no partial frames are built here.
        /// </summary>
        protected override void PublishFrame() {
            // Lobby outbox: publish the full frame.
            PublishAll();
        }

        /// <summary>
        /// Refreshes friends every 5 seconds of unscaled time while logged in, first trying to
        /// authenticate the social provider so the refresh has a session to use.
        /// </summary>
        private void MaybeRefreshFriends() {
            if (!phpLogin.logged) {
                return;
            }
            if (Time.unscaledTime < _nextFriendsRefresh) {
                return;
            }
            _nextFriendsRefresh = Time.unscaledTime + 5f;
            EnsureSocialAuth();
            SocialProvider.Current.RefreshFriends();
        }

        /// <summary>
        /// Advertises the room this player sits in so friends can join it. The deadline advances
        /// before the auth check, so an unauthenticated session still waits 2 seconds between
        /// checks. Outside a room both values are empty strings. After logout the cached values are
        /// null, and string.Equals("", null) is false, so the first check after logout always
        /// writes presence once, even for an empty room.
        /// </summary>
        private void MaybePublishRoomPresence() {
            if (Time.unscaledTime < _nextRoomPresencePublish) {
                return;
            }
            _nextRoomPresencePublish = Time.unscaledTime + 2f;
            if (!SocialProvider.Current.IsAuthenticated) {
                return;
            }
            var roomName = NetworkSession.InRoom && NetworkSession.Room != null
                ? NetworkSession.Room.Name
                : "";
            var mapName = NetworkSession.InRoom && NetworkSession.Room != null
                ? NetworkSession.Room.CustomProperties["levelName"] as string ?? ""
                : "";
            // Skips the provider write when room and map match what was last advertised, e.g.
            // sitting in the same room for a minute sends presence once, not thirty times.
            if (string.Equals(roomName, _lastAdvertisedRoomId) && string.Equals(mapName, _lastAdvertisedMapName)) {
                return;
            }
            _lastAdvertisedRoomId = roomName;
            _lastAdvertisedMapName = mapName;
            SocialProvider.Current.SetRoomPresence(roomName, mapName);
        }

        /// <summary>
        /// Starts social auth only when logged in, not yet authenticated, the Net/UseNakamaSocial
        /// BoolVar resource exists and is true, and a non-blank token has not expired. Expiry is
        /// compared in Unix seconds, so a token whose expiry equals the current second already
        /// counts as expired.
        /// </summary>
        private void EnsureSocialAuth() {
            if (!phpLogin.logged || SocialProvider.Current.IsAuthenticated) {
                return;
            }
            var useNakama = Resources.Load<BoolVar>("Net/UseNakamaSocial");
            if (useNakama == null || !useNakama.Value) {
                return;
            }
            if (string.IsNullOrWhiteSpace(phpLogin.socialAuthToken)) {
                return;
            }
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (phpLogin.socialAuthTokenExp <= now) {
                return;
            }
            SocialProvider.Current.BeginAuth(phpLogin.socialAuthToken, phpLogin.formNickname);
        }

        /// <summary>
        /// Stages every lobby field into one frame and flushes it. The order matters in one place:
        /// lobby.dmActive and lobby.chatSurface are staged in StageRooms from the current
        /// _dmActive, while StageFriends runs MergeLobbyMailIntoDirectMessages, which can set
        /// _dmActive to true, and then stages lobby.dmActive again, so that key can carry two
        /// different values within a single frame.
        /// </summary>
        private void PublishAll() {
            if (Transport == null) {
                return;
            }
            if (phpLogin.logged) {
                EnsureSocialAuth();
            }
            // The lobby holds UI state that must LAND (phase, rooms, auth). Frame it;
            // the rAF batch lands it as one contiguous chunk instead of one iframe
            // round trip per field, which is what was stalling/freezing the client.
            BeginFrame();
            StagePhase();
            StagePlayer();
            StageAuth();
            StageRooms();
            StageOccupants();
            StageCreateRoom();
            StageChat();
            StageLeaders();
            StageNews();
            StageLastMap();
            StageMapDownload();
            StageOnboarding();
            StageFriends();
            FlushFrame();
        }

        /// <summary>
        /// The phase is only ever login or lobby, taken from phpLogin.logged; PhaseGarage is never
        /// staged here.
        /// </summary>
        private void StagePhase() {
            string phase = phpLogin.logged ? PhaseLobby : PhaseLogin;
            Stage("phase", EscapeJson(phase));
            // Also as an explicit value so the phase read never depends on whether
            // this field has already been dispatched this session.
            Stage("lobby.phase", EscapeJson(phase));
            // true while MainMenu is streaming an async lobby scene load —
            // the React side stops treating the glass baseline as a failure.
            Stage("lobby.loading", MainMenu.s != null && MainMenu.s.IsLoadingScene
                ? "true" : "false");
        }

        /// <summary>
        /// Effective screen name for lobby chrome: typed Screen Name, else
        /// phpLogin's assigned guest nickname. Never empty.
        /// </summary>
        private static string ResolveDisplayNickname() {
            // A typed screen name wins. Otherwise the assigned guest nickname, then the network
            // player name, and finally a freshly allocated guest name are tried in turn. The
            // winner is written back to phpLogin.formNickname, so after one allocation every later
            // call returns that same name from the first branch instead of allocating again.
            if (!GuestNickname.IsUnassigned(phpLogin.formNickname))
                return phpLogin.formNickname.Trim();

            string name = null;
            if (phpLogin.s != null && !GuestNickname.IsUnassigned(phpLogin.s.AssignedNickname))
                name = phpLogin.s.AssignedNickname.Trim();
            else if (!GuestNickname.IsUnassigned(NetworkSession.LocalPlayerName))
                name = NetworkSession.LocalPlayerName.Trim();
            else
                name = GuestNickname.Allocate();
            phpLogin.formNickname = name;
            return name;
        }


        /// <summary>
        /// The level-up sound plays only when a previous level is known and the new one is higher:
        /// 4 then 5 plays it, 5 then 5 does not, and the first publish after logout (sentinel -1)
        /// only records the level.
        /// </summary>
        private void StagePlayer() {
            int level = phpLogin.curLevel;
            if (_lastPublishedLevel >= 0 && level > _lastPublishedLevel)
                UiSfxDirector.s?.OnLevelUp();
            _lastPublishedLevel = level;

            Stage("player.nickname", EscapeJson(ResolveDisplayNickname()));
            // A login that looks like an IP address is sent as an empty string, so the overlay
            // never shows it.
            Stage("player.login", EscapeJson(
                GuestNickname.LooksLikeIp(phpLogin.formLogin)
                    ? ""
                    : ((phpLogin.formLogin ?? ""))));
            Stage("player.guestName", EscapeJson(
                phpLogin.s != null ? (phpLogin.s.AssignedNickname ?? "") : ""));
            Stage("player.level", level.ToString());
            Stage("player.motorBucks", phpLogin.curMotorBucks.ToString());
            // XP values are floored to whole numbers before staging, e.g. 1234.9 is sent as 1234.
            Stage("player.xp", Mathf.FloorToInt(phpLogin.xp).ToString());
            Stage("player.xpNeeded", Mathf.FloorToInt(phpLogin.xpNeeded).ToString());
            Stage("player.logged", phpLogin.logged ? "true" : "false");
            // An empty hydrated or uploaded avatar falls back to the portal identity picture,
            // which may itself be null and then becomes an empty string.
            string avatarUrl = string.IsNullOrEmpty(_avatarUrl)
                ? CrazyIdentityForLogin.ProfilePictureUrl : _avatarUrl;
            Stage("player.avatarUrl", EscapeJson(avatarUrl ?? ""));
            Stage("player.bannerUrl", EscapeJson(_bannerUrl ?? ""));
            Stage("player.bannerUnderReview", _bannerUnderReview ? "true" : "false");
            Stage("player.rank", phpLogin.curRank.ToString());
            Stage("player.rankTitle", EscapeJson(PlayerRankTitles.ForLevel(level)));
            // Reads the same CountryCode preference that OnChooseFlag writes, so a flag change
            // shows on the next publish.
            Stage("player.flag", EscapeJson(PlayerPrefs.GetString("CountryCode", "")));
            // The client build id so tester screenshots are triageable.
            Stage("player.versionLabel", EscapeJson(Game.displayVersion ?? ""));
            // Whether the profile menu may offer a Quit row on this platform.
            Stage("platform.canQuit", CanQuitCurrentPlatform ? "true" : "false");
            // connectionMs in the evidence envelope. Reads the net
            // stack's own RTT measurement — no extra request.
            Stage("lobby.connectionMs", NetworkSession.GetPing().ToString());
            // Lifetime combat stats read from the profile row.
            if (LobbyCombatStats.HasStats(phpLogin.curKills, phpLogin.curFlagsCaptured, phpLogin.curDeaths)) {
                Stage("player.kills", phpLogin.curKills.ToString());
                Stage("player.flagsCaptured", phpLogin.curFlagsCaptured.ToString());
                string kd = LobbyCombatStats.FormatKd(phpLogin.curKills, phpLogin.curDeaths);
                if (kd != null) Stage("player.kd", EscapeJson(kd));
            }
        }

        /// <summary>
        /// Stages login state, the form mode and the flags that decide which auth screens the
        /// overlay offers; the mode falls back to PhaseLogin when no phpLogin instance exists.
        /// </summary>
        private void StageAuth() {
            Stage("auth.logged", phpLogin.logged ? "true" : "false");
            string mode = phpLogin.s != null ? phpLogin.s.guiMode : PhaseLogin;
            Stage("auth.guiMode", EscapeJson(mode));
            // Redundant alias read by the lobby-scene-green gate: guiMode is
            // only ever dispatched on CHANGE, so a guest that lands directly in the lobby
            // never gets an auth.* frame at all and the gate false-fails.
            Stage("auth.mode", EscapeJson(mode));
            Stage("auth.formText", EscapeJson(phpLogin.s != null ? (phpLogin.s.formText ?? "") : ""));
            Stage("auth.lockForms", phpLogin.lockForms ? "true" : "false");
            Stage("auth.isGuest", phpLogin.isGuest ? "true" : "false");
            Stage("auth.isRegistered", phpLogin.IsRegisteredAccount ? "true" : "false");
            // Required non-dismissible version gate, hydrated from gameInfo.php's
            // check_version block; drives the LoginOverlayPage gate.
            string gateJson = _versionGateRequired
                ? ("{\"required\":true,\"newestVersion\":" + _versionGateNewest + ","
                   + "\"downloadUrl\":" + EscapeJson(_versionGateUrl ?? "") + "}")
                : "{\"required\":false}";
            Stage("auth.versionGate", gateJson);
            Stage("auth.versionGate.required", _versionGateRequired ? "true" : "false");
            string formText = phpLogin.s != null ? (phpLogin.s.formText ?? "") : "";
            // The JWT-error flag is derived from the current form text, so it clears as soon as
            // that text changes.
            Stage("auth.jwtError", CrazyAuthOverlayState.IsJwtErrorFormText(formText) ? "true" : "false");
            // True only when settings are loaded and the target publisher is the portal publisher;
            // everything portal-related below depends on it.
            bool crazy = GameData.s != null
                         && GameData.s.settings != null
                         && GameData.s.settings.targetPublisher == Publisher.CrazyGames;
            bool crazyReady = crazy && CrazyIdentityForLogin.IsAuthenticated;
            string crazyUser = crazyReady ? CrazyIdentityForLogin.Username : "";
            bool crazyHasToken = crazyReady && CrazyIdentityForLogin.HasToken;
            Stage("auth.crazy", CrazyAuthOverlayState.BuildAuthCrazyJson(crazyReady, crazyUser, crazyHasToken));
            // Canonical CrazyGames AUTH_BANNER slot — lobby only (never in-race).
            string phase = phpLogin.logged ? PhaseLobby : PhaseLogin;
            bool inLobby = Game.s != null && Game.s.isInLobby;
            bool bannerSlot = crazy && CrazyAuthOverlayState.ShouldEnableBannerSlot(phase, inLobby);
            Stage("ads.bannerSlot", bannerSlot ? "{\"enabled\":true}" : "{\"enabled\":false}");
            Stage("ads.bannerSlot.enabled", bannerSlot ? "true" : "false");
            // CrazyGames SDK state, observable without game state.
            Stage("chrome.crazyGames", crazy ? "{\"enabled\":true}" : "{\"enabled\":false}");
            Stage("chrome.crazyGames.enabled", crazy ? "true" : "false");
            // Outside the portal, OAuth is offered and exactly one of the two forms is shown by
            // mode: "newAccount" shows only the new-account form, any other mode only the login
            // form. Inside the portal neither form is shown, and the portal login is offered until
            // its identity is authenticated.
            bool offerOAuth = !crazy;
            bool offerCrazy = crazy && !crazyReady;
            bool showLogin = offerOAuth && mode != "newAccount";
            bool showNew = offerOAuth && mode == "newAccount";
            Stage("auth.offerOAuth", offerOAuth ? "true" : "false");
            Stage("auth.offerCrazy", offerCrazy ? "true" : "false");
            // This flag is always staged as false here.
            Stage("auth.offerLegacyLink", "false");
            Stage("auth.portalManaged", crazy ? "true" : "false");
            Stage("auth.chatDisabled", PortalPolicy.ChatDisabled ? "true" : "false");
            Stage("auth.showLoginForm", showLogin ? "true" : "false");
            Stage("auth.showNewAccountForm", showNew ? "true" : "false");
            // Offer rewards: shown only to accounts that qualify for them.
            bool showOfferReward = CrazyAuthOverlayState.ShouldShowOfferReward(
                crazy, DailyEarnXP.loginIsQualified, inLobby);
            string rewardLabel = DailyEarnXP.OfferRewardLabel ?? "";
            Stage("ads.offerReward.visible", showOfferReward ? "true" : "false");
            Stage("ads.offerReward.label", EscapeJson(rewardLabel));
        }

        /// <summary>
        /// Lists joinable rooms from the current room listing. A room is skipped when it has no
        /// join id, names a map this client lacks, has a countdownToRace value below 11, advertises
        /// a netVersion different from the one computed for its map, or has content that cannot be
        /// listed. totalPlayers adds PlayerCount before any filter, so it includes rooms that are
        /// not listed.
        /// </summary>
        private void StageRooms() {
            var rooms = NetworkSession.GetRoomList();
            var rows = new List<string>(rooms.Length);
            int totalPlayers = 0;
            var friendNicks = LobbyRoomMates.BuildFriendSet(CurrentFriendRows());
            foreach (var room in rooms) {
                totalPlayers += room.PlayerCount;
                var wireId = RoomIdGenerator.ResolveJoinId(room);
                if (wireId.Length == 0) continue;
                var mapName = room.CustomProperties["levelName"] as string ?? "";
                if (!GameData.s.hasMap(mapName)) continue;
                if (room.CustomProperties["countdownToRace"] != null &&
                    (int)(double)room.CustomProperties["countdownToRace"] < 11) continue;

                int? displayId = RoomIdGenerator.CoerceDisplayId(room.CustomProperties["displayId"]);
                // Rooms without a usable display id show their raw room name as the label.
                string displayLabel = displayId.HasValue ? displayId.Value.ToString() : room.Name;
                int minLevel = 0;
                if (room.CustomProperties["minLevel"] != null)
                    minLevel = (int)room.CustomProperties["minLevel"];
                // -1 means no upper level limit; FormatLevelReq treats any value of 0 or more as a
                // cap.
                int maxLevel = -1;
                if (room.CustomProperties["maxLevel"] != null)
                    maxLevel = (int)room.CustomProperties["maxLevel"];

                int advNetVer = 0;
                if (room.CustomProperties["netVersion"] != null)
                    advNetVer = (int)room.CustomProperties["netVersion"];

                bool hasMinReq = minLevel > 0;
                // The expected net version depends on whether the room has a minimum level, so the
                // same map can require different versions for gated and ungated rooms.
                int actualNetVer = GameData.s.getMapInfo(mapName).GetNetVersion(hasMinReq);
                if (advNetVer != actualNetVer) continue;

                // Only surface rooms whose content this client can fetch + verify.
                // Fail-SAFE for missing-content rooms (no mapContentId / digest in CP) —
                // hide so dead map deps are never shown as joinable.
                if (!SceneRouter.IsRoomContentListable(
                        room.CustomProperties["mapContentId"], mapName)) continue;

                int playerCount = room.PlayerCount;
                // The capacity shown is MaxPlayers minus two, e.g. MaxPlayers 10 shows 8 and marks
                // the room full at 8 players.
                int maxPlayers = room.MaxPlayers - 2;
                bool full = playerCount >= maxPlayers;
                // Locked rooms are still listed, only flagged, unlike IsJoinableRoom, which
                // rejects them outright.
                bool locked = phpLogin.curLevel < minLevel;
                string playersJson = BuildPlayersJson(room, playerCount);

                // Counts how many of the room's advertised nicknames are in the friend set built
                // from the current friend rows.
                int mates = LobbyRoomMates.CountFromCsv(
                    room.CustomProperties["roomNicknames"] as string,
                    friendNicks);

                string levelReq = FormatLevelReq(minLevel, maxLevel);

                rows.Add("{\"id\":" + EscapeJson(wireId) + ",\"label\":" + EscapeJson(displayLabel) + ",\"map\":" + EscapeJson(mapName) + "," +
                         "\"players\":" + playerCount + ",\"maxPlayers\":" + maxPlayers + ",\"full\":" + (full ? "true" : "false") + "," +
                         "\"locked\":" + (locked ? "true" : "false") + "," +
                         "\"minLevel\":" + minLevel + ",\"maxLevel\":" + maxLevel + "," +
                         "\"levelReq\":" + EscapeJson(levelReq) + "," +
                         "\"mates\":" + mates + ",\"playerList\":" + playersJson + "}");
            }
            // Counts listed rows, not all rooms in the listing, since filtered rooms were skipped.
            LastRoomCount = rows.Count;
            Stage("lobby.rooms", "[" + string.Join(",", rows) + "]");
            Stage("lobby.totalPlayers", totalPlayers.ToString());
            // With no MainMenu the tab defaults to Chat; the chat surface is "hidden" on any other
            // tab, and "dm" or "public" on Chat depending on _dmActive.
            var tab = MainMenu.s != null ? MainMenu.s.CurrentTab : "Chat";
            Stage("lobby.tab", EscapeJson(tab));
            string mainSurface = "hidden";
            if (string.Equals(tab, "Chat", StringComparison.Ordinal))
                mainSurface = _dmActive ? "dm" : "public";
            Stage("lobby.chatSurface", EscapeJson(mainSurface));
            // Tell React whether a DM thread is open (vs the public lobby chat).
            // Stage("lobby.chat") alone was ambiguous — SOCIAL tabs rewrite that
            // channel too — so the renderer fell back to glass backdrop.
            Stage("lobby.dmActive", _dmActive ? "true" : "false");
            Stage("lobby.spMode", Game.isSinglePlayer ? "true" : "false");
        }

        /// <summary>
        /// Unified Map Control roster — room members (by occupying room id) plus
        /// whoever is in the lobby. Publishing both is harmless: the store
        /// re-derives every row's room from this one list.
        /// </summary>
        private void StageOccupants() {
            // Friend flags come from the same snapshot StageFriends reads, matching nicknames OR social user ids.
            var friendNicks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Builds one roster of everyone known: players in the room this client sits in first,
            // then the advertised nicknames of every listed room. Rows are deduped
            // case-insensitively, so a name already added from the local room is not added again
            // from the room listing. Friend matching uses both nicknames and user ids from the
            // same friend rows StageFriends publishes.
            foreach (var f in CurrentFriendRows()) {
                if (!string.IsNullOrEmpty(f.Nickname)) friendNicks.Add(f.Nickname);
                if (!string.IsNullOrEmpty(f.UserId)) friendNicks.Add(f.UserId);
            }

            var rows = new List<LobbyOccupantRows.Row>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The friend check runs before the nickname is replaced by "Player", so a friend
            // matches on the raw nickname; unassigned guest names become "Player" only for
            // display.
            void AddRow(LobbyOccupantRows.Row row) {
                // Dedupe only on a real key. If an occupant has no nick AND no uid, every one of
                // them would otherwise collapse onto one empty key and all but the first vanish.
                string key = string.IsNullOrEmpty(row.Nickname) ? row.UserId : row.Nickname;
                if (string.IsNullOrEmpty(key) || !seen.Add(key)) return;
                if (friendNicks.Contains(row.Nickname) || friendNicks.Contains(row.UserId)) row.IsFriend = true;
                if (GuestNickname.IsUnassigned(row.Nickname)) row.Nickname = "Player";
                if (GuestNickname.LooksLikeIp(row.Login)) row.Login = "";
                rows.Add(row);
            }

            // When the room's map is known the players are shown on that map with a joinable room
            // id; otherwise they are shown in the Lobby with no room id.
            if (NetworkSession.InRoom && NetworkSession.Players != null) {
                string roomMap = NetworkSession.Room == null
                    ? ""
                    : NetworkSession.Room.CustomProperties["levelName"] as string ?? "";
                bool onMap = GameData.s != null && GameData.s.hasMap(roomMap);
                string location = onMap ? roomMap : "Lobby";
                // Only join a room the player is actually SEATED in. WatchRoom() toggles
                // inRoom before any seat exists; sending that is the 2002 JOIN_FAILED.
                string roomId = onMap && NetworkSession.Room != null
                    ? RoomIdGenerator.ResolveJoinId(NetworkSession.Room)
                    : "";
                // Join target derived from the SAME displayed PlayerCount the cards show.
                int maxPlayers = NetworkSession.Room != null
                    ? Mathf.Max(0, NetworkSession.Room.MaxPlayers - 2)
                    : 0;
                bool roomFull = onMap && NetworkSession.Room != null
                    && NetworkSession.Room.PlayerCount >= maxPlayers;
                // Nickname, user id and login are all set to the network nickname, because that is
                // the only identity available per player here.
                foreach (NetworkPlayer player in NetworkSession.Players) {
                    if (player == null) continue;
                    string nick = player.NickName ?? "";
                    AddRow(new LobbyOccupantRows.Row {
                        Nickname = nick,
                        UserId = nick,
                        Login = nick,
                        Location = location,
                        InLobby = !onMap,
                        RoomId = roomId,
                        Full = roomFull,
                        NoRoom = !onMap,
                    });
                }
            }

            // Every other occupied room, not just the one we sit in.
            var rooms = NetworkSession.GetRoomList();
            // Every listed room contributes its advertised nickname list, including rooms this
            // client does not sit in.
            if (rooms != null) {
                foreach (var room in rooms) {
                    if (room == null) continue;
                    string id = RoomIdGenerator.ResolveJoinId(room);
                    string map = room.CustomProperties["levelName"] as string ?? "";
                    int playerCount = room.PlayerCount;
                    int maxPlayers = room.MaxPlayers - 2;
                    bool full = playerCount >= maxPlayers;
                    // The room's own advertised roster; no player database needed.
                    string[] names = (room.CustomProperties["roomNicknames"] as string ?? "")
                        .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    // At most PlayerCount names are taken, e.g. 5 advertised names in a room
                    // reporting 3 players yields only the first 3; a negative count takes none.
                    int take = names.Length == 0 ? 0 : Math.Min(names.Length, Math.Max(playerCount, 0));
                    for (int i = 0; i < take; i++) {
                        string nick = names[i].Trim();
                        AddRow(new LobbyOccupantRows.Row {
                            Nickname = nick,
                            UserId = nick,
                            Login = nick,
                            Location = string.IsNullOrEmpty(map) ? "Room" : map,
                            InLobby = false,
                            RoomId = id,
                            Full = full,
                            NoRoom = string.IsNullOrEmpty(id),
                        });
                    }
                }
            }

            // Friends sort first, because comparing b to a puts true before false; ties fall back
            // to a case-insensitive nickname order.
            rows.Sort((LobbyOccupantRows.Row a, LobbyOccupantRows.Row b) => {
                int fr = b.IsFriend.CompareTo(a.IsFriend);
                return fr != 0
                    ? fr
                    : string.Compare(a.Nickname, b.Nickname, StringComparison.OrdinalIgnoreCase);
            });

            Stage("lobby.occupants", LobbyOccupantRows.ToJsonArray(rows));
            Stage("lobby.occupantsCount", rows.Count.ToString());
        }

        /// <summary>
        /// Formats the level range label: (5,10) gives "Lv 5-10", (5,-1) gives "Lv 5+", (0,10)
        /// gives "Lv ≤10", and (0,-1) gives an empty string.
        /// </summary>
        private static string FormatLevelReq(int minLevel, int maxLevel) {
            bool hasMin = minLevel > 0;
            bool hasMax = maxLevel >= 0;
            if (!hasMin && !hasMax) return "";
            if (hasMin && hasMax) return string.Format("Lv {0}-{1}", minLevel, maxLevel);
            if (hasMin) return string.Format("Lv {0}+", minLevel);
            return string.Format("Lv ≤{0}", maxLevel);
        }

        /// <summary>
        /// Turns the advertised nickname CSV into at most playerCount entries. Empty segments are
        /// skipped and not counted, and names are not trimmed, e.g. "a,,b,c" with a count of 2
        /// yields a and b. Unassigned guest names are shown as "Player".
        /// </summary>
        private static string BuildPlayersJson(RoomInfo room, int playerCount) {
            if (playerCount <= 0) return "[]";
            var csv = room.CustomProperties["roomNicknames"] as string;
            if (string.IsNullOrEmpty(csv)) return "[]";
            var names = new List<string>();
            foreach (var part in csv.Split(',')) {
                if (part.Length == 0) continue;
                if (names.Count >= playerCount) break;
                string nick = GuestNickname.IsUnassigned(part) ? "Player" : part;
                names.Add("{\"nickname\":" + EscapeJson(nick) + "}");
            }
            return "[" + string.Join(",", names) + "]";
        }

        /// <summary>
        /// Map options carry their index in the full settings array, not in the filtered list, so
        /// the index the overlay sends back in set-room-map or create-room points at the right map
        /// even when some maps are not offered.
        /// </summary>
        private void StageCreateRoom() {
            if (GameData.s == null || GameData.s.settings == null) return;
            var maps = GameData.s.settings.maps;
            var mapOpts = new List<string>();
            if (maps != null) {
                for (int i = 0; i < maps.Length; i++) {
                    var m = maps[i];
                    if (m == null) continue;
                    if (!MapContent.MapContentService.IsOffered(m)) continue;
                    mapOpts.Add("{\"name\":" + EscapeJson(m.name) + "," +
                                "\"index\":" + i + "," +
                                "\"webGLEnabled\":" + (m.webGLEnabled ? "true" : "false") + "}");
                }
            }
            Stage("createRoom.maps", "[" + string.Join(",", mapOpts) + "]");
            int mapIndex = MainMenu.s != null ? MainMenu.s.CreateRoomSelectedMapIndex : 0;
            Stage("createRoom.selectedMap", mapIndex.ToString());
            // The selected map name is looked up with bounds and null checks, so an out-of-range
            // index stages an empty name instead of throwing.
            string mapName = maps != null && mapIndex >= 0 && mapIndex < maps.Length && maps[mapIndex] != null
                ? maps[mapIndex].name : "";
            Stage("createRoom.selectedMapName", EscapeJson(mapName));
            Stage("createRoom.minLevel", (MainMenu.s != null ? MainMenu.s.CreateRoomMinLevel : 0).ToString());
            Stage("createRoom.maxLevel", (MainMenu.s != null ? MainMenu.s.CreateRoomMaxLevel : -1).ToString());
            Stage("createRoom.roomName", EscapeJson(MainMenu.s != null ? MainMenu.s.CreateRoomName : ""));
            Stage("createRoom.private", GameData.s != null && GameData.s.choices.chosePrivateRoom ? "true" : "false");
        }

        /// <summary>
        /// Builds the public chat rows, skipping all of them when portal policy disables chat and
        /// skipping any row from a blocked login. A row counts as mine only when its login is
        /// non-empty and equals the current form login.
        /// </summary>
        private void StageChat() {
            var chat = SuperChat.s;
            var chatRows = new List<string>();
            // Portal mode: chat renderer suppressed at the data source.
            if (!PortalPolicy.ChatDisabled && chat != null && chat.msgBtns != null)
            {
                foreach (MsgBtn btn in chat.msgBtns) {
                    if (btn == null) continue;
                    if (!string.IsNullOrEmpty(btn.login) && phpLogin.blockedLogins.Contains(btn.login)) continue;
                    bool mine = !string.IsNullOrEmpty(btn.login) && btn.login == phpLogin.formLogin;
                    bool isAdmin = ChatCore.IsAdmin(btn.login);
                    bool isStaff = ChatCore.IsStaff(btn.login, btn.isModAuthor);
                    string staffRole = ChatCore.StaffRole(btn.login, btn.isModAuthor);
                    string rawMsg = btn.msgText ?? "";
                    string enMsg = btn.msgEn ?? "";
                    // A message counts as translated only when the translated flag is set and the
                    // English text is non-empty, so a flagged but empty translation falls back to
                    // the original.
                    bool translated = btn.translated && !string.IsNullOrEmpty(enMsg);
                    string msg = ChatCore.ResolveDisplayMessage(rawMsg, enMsg, translated);
                    chatRows.Add("{" +
                        "\"id\":" + btn.id + "," +
                        "\"nickname\":" + EscapeJson(ChatCore.SafeDisplayNickname(btn.nickname, msg, rawMsg, btn.login)) + "," +
                        "\"login\":" + EscapeJson(GuestNickname.LooksLikeIp(btn.login) ? "" : (btn.login ?? "")) + "," +
                        "\"message\":" + EscapeJson(msg) + "," +
                        // Original text + translation state. The renderer only
                        // appends the "View original" affordance when lang isn't en.
                        "\"originalMessage\":" + EscapeJson(rawMsg) + "," +
                        "\"lang\":" + EscapeJson(btn.lang ?? "") + "," +
                        "\"translated\":" + (translated ? "true" : "false") + "," +
                        "\"replyCount\":" + _chatThreads.ReplyCount(btn.id) + "," +
                        "\"ban\":" + btn.ban + "," +
                        "\"mine\":" + (mine ? "true" : "false") + "," +
                        "\"isAdmin\":" + (isAdmin ? "true" : "false") + "," +
                        "\"isStaff\":" + (isStaff ? "true" : "false") + "," +
                        "\"staffRole\":" + EscapeJson(staffRole) +
                        "}");
                }
            }
            Stage("lobby.chat", "[" + string.Join(",", chatRows) + "]");

            // Lobby presence nicknames are sent even in portal mode; empty names are skipped and
            // unassigned guest names become "Player".
            var onlineRows = new List<string>();
            if (chat != null && chat.lobbyNicknames != null) {
                foreach (var nick in chat.lobbyNicknames) {
                    if (string.IsNullOrEmpty(nick)) continue;
                    string display = GuestNickname.IsUnassigned(nick) ? "Player" : nick;
                    onlineRows.Add("{\"nickname\":" + EscapeJson(display) + "}");
                }
            }
            Stage("lobby.online", "[" + string.Join(",", onlineRows) + "]");
            Stage("lobby.onlineCount", onlineRows.Count.ToString());
            Stage("lobby.isMod", chat != null && chat.isMod ? "true" : "false");
            Stage("lobby.chatBanned", phpLogin.chatBanned ? "true" : "false");
            // Portal mode: chat hidden — tell React so it does not render the
            // chat card even if it otherwise would.
            Stage("lobby.chatDisabled", PortalPolicy.ChatDisabled ? "true" : "false");
            // Thread view state is staged on every publish, whether or not a thread is open.
            Stage("lobby.threadView", EscapeJson(_chatThreads.View));
            Stage("lobby.thread.root", _chatThreads.RootJson);
            Stage("lobby.thread.replies", _chatThreads.RepliesJson);
            Stage("lobby.thread.error", EscapeJson(_chatThreads.Error));
        }

        private void StageLeaders() {
            // Leader rows are parsed from MainMenu's leaders data using the XP coefficient and the
            // level divider, which defaults to 50 when settings are not loaded.
            var menu = MainMenu.s;
            float xpCoef = Game.xpCoef;
            float calcDivider = GameData.s != null && GameData.s.settings != null
                ? GameData.s.settings.calcLevelDivider : 50f;
            var rows = LobbyLeaderRows.Parse(
                menu != null ? menu.Leaders : null, xpCoef, calcDivider);
            for (int li = 0; li < rows.Count; li++) {
                var row = rows[li];
                // The edited row is written back into the list so the "Player" substitution ends
                // up in the staged rows.
                if (GuestNickname.IsUnassigned(row.Nickname)) {
                    row.Nickname = "Player";
                    rows[li] = row;
                }
            }
            Stage("lobby.leaders", LobbyLeaderRows.ToJsonArray(rows));
            Stage("lobby.leadersCount", rows.Count.ToString());
        }

        private void StageNews() {
            // The news is staged twice: as raw text and as one entry per line after normalizing
            // CRLF and lone CR to LF, e.g. "a\r\nb\rc" becomes three lines. Empty news gives an
            // empty array.
            string news = MainMenu.s != null ? MainMenu.s.NewsText : "";
            Stage("lobby.news", EscapeJson(news));
            var lines = new List<string>();
            if (news.Length > 0) {
                var normalized = news.Replace("\r\n", "\n").Replace("\r", "\n");
                foreach (var line in normalized.Split('\n')) {
                    lines.Add("{\"line\":" + EscapeJson(line) + "}");
                }
            }
            Stage("lobby.newsLines", "[" + string.Join(",", lines) + "]");
        }

        // -----------------------------------------------------------------
        // Required desktop update gate. Hydrated by GameData.CheckVersion
        // (gameInfo.php); drives the LoginOverlayPage gate (auth.versionGate).
        private static bool _versionGateRequired;
        /// <summary>
        /// Static, so the gate state set through SetVersionGate is kept even when no bridge
        /// instance exists yet and is seen by any later instance.
        /// </summary>
        private static int _versionGateNewest;
        private static string _versionGateUrl;

        /// <summary>GameData.CheckVersion hook: hydrate the required-version gate state.</summary>
        public static void SetVersionGate(bool required, int newestVersion = 0, string downloadUrl = null) {
            // Overwrites all three values on every call, so calling it with required false also
            // clears the stored newest version and download URL.
            _versionGateRequired = required;
            _versionGateNewest = newestVersion;
            _versionGateUrl = downloadUrl;
        }

        // -----------------------------------------------------------------
        // Inbound commands.

        /// <summary>
        /// Entry point for unity.ui.command / unity.ui.event messages from the page.
        /// </summary>
        public void HandleCommand(string json) {
            // Accepts only unity.ui.command and unity.ui.event envelopes with a params object. The
            // command name comes from "command" or, failing that, "action", and payload may be
            // null, which every handler tolerates. Commands that start a scene change run through
            // SceneCoverOverlay.RunThen so the screen is covered first. Any exception is caught
            // and only its message is logged, so one bad command never stops later ones.
            try {
                var message = SimpleJson.Parse(json);
                if (message == null) return;
                string method = message.GetString("method");
                if (method != "unity.ui.command" && method != "unity.ui.event") return;
                var parameters = message.GetObject("params");
                if (parameters == null) return;
                string command = parameters.GetString("command") ?? parameters.GetString("action");
                var payload = parameters.GetObject("payload");
                switch (command) {
                    // join-room, create-room, quick-join and retry-map-download are the commands
                    // deferred behind the scene cover; every other command runs synchronously
                    // inside this call.
                    case "join-room":
                        StartCoroutine(SceneCoverOverlay.RunThen(() => OnJoinRoom(payload)));
                        break;
                    case "create-room":
                        StartCoroutine(SceneCoverOverlay.RunThen(() => OnCreateRoom(payload)));
                        break;
                    case "set-room-map":
                        OnSetRoomMap(payload);
                        break;
                    case "set-room-min-level":
                        OnSetRoomMinLevel(payload);
                        break;
                    case "set-room-max-level":
                        OnSetRoomMaxLevel(payload);
                        break;
                    case "set-room-private":
                        OnSetRoomPrivate(payload);
                        break;
                    case "set-room-name":
                        OnSetRoomName(payload);
                        break;
                    case "set-filter":
                        OnSetFilter(payload);
                        break;
                    case "set-tab":
                        OnSetTab(payload);
                        break;
                    // PhaseLogin is the string "login", so this case is the login command.
                    case PhaseLogin:
                        OnLogin(payload);
                        break;
                    case "oauth-google":
                        OnOAuthGoogle();
                        break;
                    case "oauth-discord":
                        OnOAuthDiscord();
                        break;
                    case "crazy-login":
                        OnCrazyLogin();
                        break;
                    // Linking a legacy account uses the same path as a normal login with the same
                    // payload fields.
                    case "link-legacy-account":
                        OnLogin(payload);
                        break;
                    case "edit-nickname":
                        OnEditNickname(payload);
                        break;
                    case "choose-flag":
                        OnChooseFlag(payload);
                        break;
                    case "register":
                        OnRegister(payload);
                        break;
                    case "play-as-guest":
                        OnPlayAsGuest();
                        break;
                    case "cancel-new-account":
                        OnSetLoginMode(PhaseLogin);
                        break;
                    case "logout":
                        OnLogout();
                        break;
                    case "quit-game":
                        OnQuitGame();
                        break;
                    case "set-login-mode":
                        OnSetLoginMode(payload?.GetString("mode") ?? PhaseLogin);
                        break;
                    case "open-download-url":
                        OnOpenDownloadUrl(payload);
                        break;
                    case "open-url":
                        OnOpenUrl(payload);
                        break;
                    case "offer-reward-confirm":
                        OnOfferRewardConfirm();
                        break;
                    case "offer-reward-cancel":
                        OnOfferRewardCancel();
                        break;
                    case "open-offer-reward":
                        OnOpenOfferReward();
                        break;
                    case "send-chat-message":
                        OnSendChatMessage(payload);
                        break;
                    case "open-chat-thread":
                        OnOpenChatThread(payload);
                        break;
                    case "reply-chat-thread":
                        OnReplyChatThread(payload);
                        break;
                    case "close-chat-thread":
                        OnCloseChatThread();
                        break;
                    case "delete-msg":
                        OnModAction(payload, "delete");
                        break;
                    case "kick-user":
                        OnModAction(payload, "kick");
                        break;
                    case "ban-user":
                        OnModAction(payload, "ban");
                        break;
                    case "block-user":
                        OnBlockUser(payload);
                        break;
                    case "quick-join":
                        StartCoroutine(SceneCoverOverlay.RunThen(OnQuickJoin));
                        break;
                    case "retry-map-download":
                        StartCoroutine(SceneCoverOverlay.RunThen(OnRetryMapDownload));
                        break;
                    case "cancel-map-download":
                        OnCancelMapDownload();
                        break;
                    case "start-training":
                        OnStartTraining();
                        break;
                    case "skip-training":
                        OnSkipTraining();
                        break;
                    case "invite-friend-to-room":
                        OnInviteFriendToRoom(payload);
                        break;
                    case "add-team-friend":
                        OnAddTeamFriend(payload);
                        break;
                    case "rename-team":
                        OnRenameTeam(payload);
                        break;
                    case "save-admin-ui-settings":
                        OnSaveAdminUiSettings(payload);
                        break;
                    case "create-account":
                        OnCreateAccount();
                        break;
                    case "open-direct-message":
                        OnOpenDirectMessage(payload);
                        break;
                    case "close-direct-message":
                        OnCloseDirectMessage();
                        break;
                    case "send-direct-message":
                        OnSendDirectMessage(payload);
                        break;
                    case "mark-lobby-mail-read":
                        OnMarkLobbyMailRead(payload);
                        break;
                    case "add-friend":
                        OnAddFriend(payload);
                        break;
                    case "remove-friend":
                        OnRemoveFriend(payload);
                        break;
                    case "join-friend-team":
                        OnJoinFriendTeam(payload);
                        break;
                    case "remove-team-member":
                        OnRemoveTeamMember(payload);
                        break;
                    case "accept-room-invite":
                        OnAcceptRoomInvite();
                        break;
                    case "dismiss-room-invite":
                        OnDismissRoomInvite();
                        break;
                    case "open-profile":
                        OnOpenProfile(payload);
                        break;
                    case "upload-player-avatar":
                        OnUploadProfileMedia(payload, ProfileMediaKind.Avatar);
                        break;
                    case "upload-player-banner":
                        OnUploadProfileMedia(payload, ProfileMediaKind.Banner);
                        break;
                    // A null command, from a message with neither key, also lands here and is
                    // logged as unknown.
                    default:
                        Debug.LogWarning("[LobbyUIBridge] Unknown command: " + command);
                        break;
                }
            } catch (Exception ex) {
                Debug.LogError("[LobbyUIBridge] HandleCommand error: " + ex.Message);
            }
        }

        /// <summary>
        /// Whether quit-game may close the application on the current platform.
        /// </summary>
        public static bool CanQuitCurrentPlatform => true;

        /// <summary>
        /// CanQuitCurrentPlatform is a constant true, so this path always reaches Application.Quit;
        /// the same value is staged as platform.canQuit.
        /// </summary>
        private void OnQuitGame()
        {
            if (!CanQuitCurrentPlatform)
            {
                // Defensive only: React hides Quit on web when unsupported.
                Debug.LogWarning("[LobbyUIBridge] quit-game ignored on a platform that cannot quit its host.");
                return;
            }
            Debug.Log("[LobbyUIBridge] quit-game accepted.");
            Application.Quit();
        }

        /// <summary>
        /// Joins only a room that is still in the current listing under the requested join id and
        /// still passes IsJoinableRoom. The map comes from the room's own properties whenever it
        /// has one, with the payload map used only as input to ResolveAuthoritativeMap, so a stale
        /// card cannot send the player to the wrong map. On success the map is remembered for
        /// quick-join and MainMenu joins by id.
        /// </summary>
        private void OnJoinRoom(SimpleJson payload) {
            string id = payload?.GetString("id") ?? "";
            string map = payload?.GetString("map") ?? "";
            if (MainMenu.s == null || id.Length == 0) return;

            int minLevel = 0;
            RoomInfo foundRoom = null;
            foreach (var room in NetworkSession.GetRoomList()) {
                if (RoomIdGenerator.ResolveJoinId(room) != id) continue;
                foundRoom = room;
                break;
            }
            // minLevel is filled by IsJoinableRoom from the room properties and reused for the
            // level gate and the join call below.
            if (foundRoom == null || !IsJoinableRoom(foundRoom, out minLevel)) {
                Debug.LogWarning($"[LobbyUIBridge] join-room '{id}' rejected because its authoritative room listing is missing or no longer joinable.");
                return;
            }

            int maxLevel = -1;
            var authoritativeMap = RoomIdGenerator.ResolveAuthoritativeMap(
                foundRoom.CustomProperties["levelName"] as string,
                map,
                out bool usedAuthoritativeMap);
            if (authoritativeMap.Length == 0) {
                Debug.LogWarning($"[LobbyUIBridge] join-room '{id}' rejected because its authoritative map is missing.");
                return;
            }
            // A mismatch is logged but not rejected; the join continues on the authoritative map.
            if (usedAuthoritativeMap) {
                Debug.LogWarning($"[LobbyUIBridge] join-room '{id}' ignored stale payload map '{map}' and selected authoritative map '{authoritativeMap}'.");
            }
            if (foundRoom.CustomProperties["maxLevel"] != null)
                maxLevel = (int)foundRoom.CustomProperties["maxLevel"];
            // Client-side level gate: backend filters rooms but we double-check.
            if (JoinGate.IsBlockedByLevel(phpLogin.curLevel, minLevel)) {
                Debug.Log($"[LobbyUIBridge] join-room '{id}' BLOCKED by level gate (curLevel {phpLogin.curLevel} < minLevel {minLevel})");
                return;
            }
            Debug.Log($"[LobbyUIBridge] join-room '{id}' level gate passed (curLevel {phpLogin.curLevel}, minLevel {minLevel})");
            // Save map for quick-join memory
            SaveLastMapByName(authoritativeMap);
            UiSfxDirector.s?.OnJoinRoom();
            MainMenu.s.JoinRoomByName(id, authoritativeMap, minLevel, maxLevel);
        }

        /// <summary>
        /// Applies any payload overrides to MainMenu's create-room state and then creates the room
        /// on the resulting map index. After SetCreateRoomMap the index is read back from MainMenu,
        /// so whatever value MainMenu keeps is the one saved and used. The private flag is set from
        /// the payload on every call, so a null payload or one without "private" creates a public
        /// room.
        /// </summary>
        private void OnCreateRoom(SimpleJson payload) {
            if (MainMenu.s == null) return;
            int mapIndex = MainMenu.s.CreateRoomSelectedMapIndex;
            if (payload != null) {
                // Numeric fields arrive as floats and are truncated, e.g. 3.7 becomes map index 3.
                if (payload.GetFloat("mapIndex") is float mi) {
                    mapIndex = (int)mi;
                    MainMenu.s.SetCreateRoomMap(mapIndex);
                    mapIndex = MainMenu.s.CreateRoomSelectedMapIndex;
                }
                if (payload.GetFloat("minLevel") is float minL) MainMenu.s.SetRoomMinLevel((int)minL);
                if (payload.GetFloat("maxLevel") is float maxL) MainMenu.s.SetRoomMaxLevel((int)maxL);
                if (payload.GetString("roomName") is string roomName) MainMenu.s.SetCreateRoomName(roomName);
            }
            if (GameData.s != null) {
                GameData.s.choices.chosePrivateRoom = payload?.GetBool("private") ?? false;
            }
            // Save map for quick-join memory
            SaveLastMapIndex(mapIndex);
            UiSfxDirector.s?.OnCreateRoom();
            MainMenu.s.createRoom(mapIndex);
            // After a party room exists, invite seated friends.
            StartCoroutine(InvitePartyAfterRoomCreated());
        }

        /// <summary>
        /// Builds candidates from rooms that pass IsJoinableRoom and lets RoomListSelector pick one
        /// with the saved map name as a hint. When none is chosen it selects the saved map index
        /// and creates a room through OnCreateRoom(null), which makes the new room public.
        /// </summary>
        private void OnQuickJoin() {
            if (MainMenu.s == null || !phpLogin.logged) return;
            UiSfxDirector.s?.OnQuickJoin();
            int savedMapIndex = PlayerPrefs.GetInt("LastLobbyMapIndex", 0);
            // An index outside the map list resolves to an empty name, so the selector gets no map
            // preference.
            string savedMapName = ResolveMapName(savedMapIndex);

            // Collect joinable rooms
            var rooms = NetworkSession.GetRoomList();
            var candidates = new List<RoomListSelector.Candidate>(rooms.Length);
            foreach (var room in rooms) {
                if (IsJoinableRoom(room, out _)) {
                    var mapName = room.CustomProperties["levelName"] as string ?? "";
                    candidates.Add(new RoomListSelector.Candidate {
                        roomId = RoomIdGenerator.ResolveJoinId(room),
                        mapName = mapName,
                        playerCount = room.PlayerCount
                    });
                }
            }

            if (RoomListSelector.TrySelectQuickJoin(
                candidates, savedMapName, out var chosen, out var reason)) {
                JoinRoomDirect(chosen.roomId, chosen.mapName);
            } else {
                Debug.Log($"[LobbyUIBridge] quick-join: no joinable rooms — creating on last map index {savedMapIndex}");
                MainMenu.s.SetCreateRoomMap(savedMapIndex);
                OnCreateRoom(null);
            }
        }

        /// <summary>
        /// Portal instant multiplayer: hosts a private room on the last-used map.
        /// </summary>
        public void RequestPortalInstantMultiplayer()
        {
            // Does nothing outside a logged-in lobby or while already in a room; otherwise it
            // creates a private room on the last saved map index.
            if (MainMenu.s == null || !phpLogin.logged || NetworkSession.InRoom) return;
            int savedMapIndex = PlayerPrefs.GetInt("LastLobbyMapIndex", 0);
            MainMenu.s.SetCreateRoomMap(savedMapIndex);
            OnCreateRoom(SimpleJson.Parse("{\"private\":true}"));
        }

        /// <summary>
        /// Builds the payload with EscapeJson so ids or map names containing quotes still parse,
        /// then reuses OnJoinRoom with all its listing and level checks.
        /// </summary>
        private void JoinRoomDirect(string roomId, string mapName) {
            var payload = SimpleJson.Parse("{\"id\":" + EscapeJson(roomId) + ",\"map\":" + EscapeJson(mapName) + "}");
            OnJoinRoom(payload);
        }

        /// <summary>
        /// Requires a non-empty target user id and an active room; the invite carries the raw room
        /// name, the map and the team name, falling back to the display nickname. The result
        /// becomes the toast, with "Invite failed" when the provider gives no error text.
        /// </summary>
        private void OnInviteFriendToRoom(SimpleJson payload) {
            string target = payload?.GetString("userId") ?? "";
            if (string.IsNullOrEmpty(target)) return;
            if (!NetworkSession.InRoom) {
                _socialToast = "Join a room first to invite friends.";
                PublishNow();
                return;
            }
            string roomId = NetworkSession.Room.Name;
            string mapName = NetworkSession.Room.CustomProperties["levelName"] as string ?? "";
            string senderTeam = string.IsNullOrEmpty(_teamName) ? ResolveDisplayNickname() : _teamName;
            SocialProvider.Current.InviteFriendToRoom(target, roomId, mapName, (result) => {
                if (result.Ok) UiSfxDirector.s?.OnInvite();
                _socialToast = result.Ok ? result.Message : (result.Error ?? "Invite failed");
                PublishNow();
            }, senderTeam);
        }

        /// <summary>
        /// Accepts the oldest pending invite, as the one StageFriends shows, and joins it through
        /// the same checked path as a card click; a room that is no longer joinable is rejected
        /// there and only logged.
        /// </summary>
        private void OnAcceptRoomInvite() {
            var invite = _inviteQueue.Dequeue();
            if (invite == null) return;
            JoinRoomDirect(invite.RoomId, invite.MapName);
            _socialToast = "";
            PublishNow();
        }

        /// <summary>
        /// Dismissing also sends the decline sentinel as a direct message to the inviter, whose
        /// OnDirectMessageReceived removes this player from their party; an invite with no sender
        /// id is dropped silently.
        /// </summary>
        private void OnDismissRoomInvite() {
            var dismissed = _inviteQueue.Dequeue();
            if (dismissed != null && !string.IsNullOrEmpty(dismissed.FromUserId)) {
                SocialProvider.Current.SendDirectMessage(
                    dismissed.FromUserId, "__TO_TEAM_DECLINE__", _ => { });
            }
            _socialToast = "";
            PublishNow();
        }

        /// <summary>
        /// Opens the DM surface even without a user id, in which case the toast asks the player to
        /// choose a friend; switching to the Chat tab is what makes the DM surface visible.
        /// </summary>
        private void OnOpenDirectMessage(SimpleJson payload) {
            _activeDirectFriendId = payload?.GetString("userId") ?? "";
            _dmActive = true;
            if (MainMenu.s != null) {
                UiSfxDirector.s?.OnTabChange();
                MainMenu.s.setTab("Chat");
            }
            _socialToast = string.IsNullOrEmpty(_activeDirectFriendId)
                ? "Choose a friend to message."
                : "Direct message opened";
            PublishNow();
        }

        private void OnCloseDirectMessage() {
            _dmActive = false;
            _activeDirectFriendId = "";
            if (MainMenu.s != null) {
                UiSfxDirector.s?.OnTabChange();
                MainMenu.s.setTab("Chat");
            }
            PublishNow();
        }

        /// <summary>
        /// Accepts the id list under either key and forwards it unchanged; blank values are
        /// ignored.
        /// </summary>
        private void OnMarkLobbyMailRead(SimpleJson payload) {
            // Ids can arrive as ids or mailIds.
            string ids = payload?.GetString("ids") ?? payload?.GetString("mailIds") ?? "";
            if (SuperChat.s != null && !string.IsNullOrWhiteSpace(ids))
                SuperChat.s.MarkLobbyMailRead(ids);
        }

        /// <summary>
        /// Falls back to the open conversation only when the payload has no userId key; the sent
        /// text is stored locally only after the provider reports success, using the userId
        /// captured before the call.
        /// </summary>
        private void OnSendDirectMessage(SimpleJson payload) {
            string userId = payload?.GetString("userId") ?? _activeDirectFriendId;
            string text = payload?.GetString("text") ?? "";
            if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(text)) {
                return;
            }
            _activeDirectFriendId = userId;
            SocialProvider.Current.SendDirectMessage(userId, text, (result) => {
                if (result != null && result.Ok) {
                    var session = SocialProvider.Current.Session;
                    // The sender name prefers the social session's display name and falls back to
                    // the form nickname when there is no session.
                    AddDirectMessage(new DirectMessageRow {
                        UserId = userId,
                        SenderId = session?.UserId ?? "",
                        SenderName = session?.DisplayName ?? phpLogin.formNickname,
                        Text = text,
                        Mine = true,
                        FromMod = false,
                        IsStaff = false,
                    });
                }
                _socialToast = result != null && result.Ok
                    ? result.Message
                    : (result != null ? result.Error : null) ?? "Message failed";
                PublishNow();
            });
        }

        /// <summary>
        /// Passes both id and username, with nickname as the username fallback, and leaves
        /// validation to the provider; the result becomes the toast.
        /// </summary>
        private void OnAddFriend(SimpleJson payload) {
            string userId = payload?.GetString("userId") ?? "";
            string username = payload?.GetString("username") ?? payload?.GetString("nickname") ?? "";
            SocialProvider.Current.AddFriend(userId, username, OnSocialActionCompleted);
        }

        /// <summary>
        /// Pinned staff identities cannot be removed. The friend is suppressed in the portal friend
        /// import before removal so the next import does not add them back.
        /// </summary>
        private void OnRemoveFriend(SimpleJson payload) {
            string userId = payload?.GetString("userId") ?? "";
            string username = payload?.GetString("username") ?? payload?.GetString("nickname") ?? "";
            if (ChatCore.IsPinnedFriendIdentity(userId, username)) {
                _socialToast = "Staff stay in every player's friends list.";
                PublishNow();
                return;
            }
            PortalFriendImportBridge.Suppress(userId, username);
            SocialProvider.Current.RemoveFriend(userId, username, OnSocialActionCompleted);
        }

        // Block known player (context menu).
        private void OnBlockUser(SimpleJson payload) {
            // Resolves a username from username, nickname or login, and a block login from login
            // or that username. Pinned staff are refused under any of these identities. Blocking
            // adds the login to the local block list that StageChat filters on, removes the
            // friend, and asks chat to apply a block action. The toast reads "Player blocked." on
            // success and also when the removal fails without an error message.
            string userId = payload?.GetString("userId") ?? "";
            string username = payload?.GetString("username")
                              ?? payload?.GetString("nickname")
                              ?? payload?.GetString("login")
                              ?? "";
            string blockLogin = payload?.GetString("login") ?? username;
            if (ChatCore.IsPinnedFriendIdentity(userId, username)
                || ChatCore.IsPinnedFriendIdentity(userId, blockLogin)
                || ChatCore.IsPinnedFriend(blockLogin)) {
                _socialToast = "Staff cannot be blocked.";
                PublishNow();
                return;
            }
            PortalFriendImportBridge.Suppress(userId, username);
            if (!string.IsNullOrWhiteSpace(blockLogin)
                && !phpLogin.blockedLogins.Contains(blockLogin)) {
                phpLogin.blockedLogins.Add(blockLogin);
            }
            SocialProvider.Current.RemoveFriend(userId, username, (result) => {
                _socialToast = result != null && result.Ok
                    ? "Player blocked."
                    : (result != null ? result.Error : null) ?? "Player blocked.";
                PublishNow();
            });
            if (!string.IsNullOrWhiteSpace(blockLogin)) {
                SuperChat.s?.ModActionByLogin(blockLogin, "block");
            }
        }

        /// <summary>
        /// Shared callback for add and remove friend; a null result shows the generic failure text.
        /// </summary>
        private void OnSocialActionCompleted(SocialActionResult result) {
            _socialToast = result != null && result.Ok
                ? result.Message
                : (result?.Error ?? "Social action failed");
            PublishNow();
        }

        /// <summary>
        /// LobbyTeamActions decides whether the friend has a joinable advertised team and joins it
        /// through JoinRoomDirect; only a refusal produces a toast here.
        /// </summary>
        private void OnJoinFriendTeam(SimpleJson payload) {
            string userId = payload?.GetString("userId") ?? "";
            if (!LobbyTeamActions.TryJoinAdvertisedTeam(
                    SocialProvider.Current,
                    userId,
                    JoinRoomDirect,
                    out var reason)) {
                _socialToast = reason;
                PublishNow();
            }
        }

        private void OnRemoveTeamMember(SimpleJson payload) {
            // The actor id arrives as a float and is truncated; a missing value becomes 0, and the
            // local actor id likewise falls back to 0 outside a room.
            int removeActorId = (int)(payload?.GetFloat("actorId") ?? 0);
            int localActorId = NetworkSession.LocalPlayer?.ActorId ?? 0;
            var players = NetworkSession.Players ?? Array.Empty<NetworkPlayer>();
            var roster = new List<int>(players.Length);
            foreach (var p in players) {
                if (p != null) roster.Add(p.ActorId);
            }
            // TryRequestRemoval checks room state, master status and the roster and, when it
            // accepts, invokes the callback that raises the kick event; on refusal its reason
            // becomes the toast.
            if (!LobbyTeamActions.TryRequestRemoval(
                    NetworkSession.InRoom,
                    NetworkSession.IsMasterClient,
                    localActorId,
                    removeActorId,
                    roster,
                    (targetActorId) => {
                        // Leader-adjudicated kick: everyone receives the wire event
                        // and self-filters on targetActorId.
                        NetworkProvider.Current.RaiseEvent(
                            RemoveTeamMemberEventCode,
                            targetActorId,
                            RaiseEventTarget.All,
                            false);
                    },
                    out var reason)) {
                _socialToast = reason;
                PublishNow();
                return;
            }
            _socialToast = "Member removal sent.";
            PublishNow();
        }

        // Custom-event delivery: [eventCode, senderActorId, targetActorId].
        public void OnEvent(object[] args) {
            // Expects [eventCode, senderActorId, targetActorId]; any conversion failure drops the
            // event silently. Only the team-removal code is handled and only while in a room.
            // TryHonorRemoval compares sender, target, local and master actor ids and leaves the
            // room through the callback when the removal applies to this client; only then is the
            // toast shown.
            if (args == null || args.Length < 3) return;
            byte eventCode;
            int fromActorId, targetActorId;
            try {
                eventCode = Convert.ToByte(args[0]);
                fromActorId = Convert.ToInt32(args[1]);
                targetActorId = Convert.ToInt32(args[2]);
            } catch {
                return;
            }
            if (eventCode != RemoveTeamMemberEventCode || !NetworkSession.InRoom) return;
            int localActorId = NetworkSession.LocalPlayer?.ActorId ?? 0;
            int masterActorId = NetworkSession.MasterClient?.ActorId ?? 0;
            bool removed = LobbyTeamActions.TryHonorRemoval(
                fromActorId,
                localActorId,
                targetActorId,
                masterActorId,
                () => NetworkSession.LeaveRoom());
            if (!removed) return;
            _socialToast = "You were removed from the team.";
            PublishNow();
        }

        /// <summary>
        /// Applies the same filters as StageRooms and also rejects full rooms and rooms above the
        /// player's level. minLevel is written as soon as the room's value is read, so a room
        /// rejected later still reports its minimum level. Example: MaxPlayers 10 with 8 players
        /// gives a capacity of 8, so the room counts as full.
        /// </summary>
        private bool IsJoinableRoom(RoomInfo room, out int minLevel) {
            minLevel = 0;
            var mapName = room.CustomProperties["levelName"] as string ?? "";
            if (!GameData.s.hasMap(mapName)) return false;
            if (room.CustomProperties["countdownToRace"] != null &&
                (int)(double)room.CustomProperties["countdownToRace"] < 11) return false;

            if (room.CustomProperties["minLevel"] != null)
                minLevel = (int)room.CustomProperties["minLevel"];
            if (room.CustomProperties["maxLevel"] != null)
                _ = (int)room.CustomProperties["maxLevel"];

            int advNetVer = 0;
            if (room.CustomProperties["netVersion"] != null)
                advNetVer = (int)room.CustomProperties["netVersion"];
            bool hasMinReq = minLevel > 0;
            int actualNetVer = GameData.s.getMapInfo(mapName).GetNetVersion(hasMinReq);
            if (advNetVer != actualNetVer) return false;
            if (!SceneRouter.IsRoomContentListable(
                    room.CustomProperties["mapContentId"], mapName)) return false;
            int playerCount = room.PlayerCount;
            int maxPlayers = room.MaxPlayers - 2;
            bool full = playerCount >= maxPlayers;
            if (full) return false; // never target a full room
            if (JoinGate.IsBlockedByLevel(phpLogin.curLevel, minLevel)) return false;
            return true;
        }

        private void StageLastMap() {
            // Publishes the remembered quick-join map index and its name; an index outside the map
            // list gives an empty name.
            int mapIndex = PlayerPrefs.GetInt("LastLobbyMapIndex", 0);
            string mapName = ResolveMapName(mapIndex);
            Stage("lobby.lastMapIndex", mapIndex.ToString());
            Stage("lobby.lastMapName", EscapeJson(mapName));
        }

        private void StageMapDownload() {
            // Numbers use the invariant culture so the overlay always gets a dot decimal
            // separator, e.g. progress 0.33333 is sent as "0.333" and 0.5 as "0.5".
            var mapDl = MapContent.MapContentService.DownloadState;
            Stage("lobby.mapDownload.state", EscapeJson(MapContent.MapDownloadState.PhaseName(mapDl.Phase)));
            Stage("lobby.mapDownload.map", EscapeJson(mapDl.MapName ?? ""));
            Stage("lobby.mapDownload.reason", EscapeJson(mapDl.Reason ?? ""));
            Stage("lobby.mapDownload.progress", mapDl.Progress.ToString("0.###",
                System.Globalization.CultureInfo.InvariantCulture));
            Stage("lobby.mapDownload.attempt", mapDl.Attempt.ToString(
                System.Globalization.CultureInfo.InvariantCulture));
        }

        private void OnRetryMapDownload() {
            // When no retry starts, the scene cover opened by HandleCommand through RunThen is
            // completed here so it does not stay over the lobby.
            if (MainMenu.s == null || !MainMenu.s.RetryMapDownload())
            {
                SceneCoverOverlay.Complete();
            }
            PublishNow();
        }

        private void OnCancelMapDownload() {
            // Without a MainMenu the shared download state is dismissed directly so the overlay
            // stops showing the download.
            if (MainMenu.s == null) {
                MapContent.MapContentService.DownloadState.Dismiss();
            } else {
                MainMenu.s.CancelMapDownload();
            }
            PublishNow();
        }

        private void StageOnboarding() {
            // Play Now is shown whenever logged in; training is offered only when logged in and
            // onboarding says so.
            bool logged = phpLogin.logged;
            Stage("lobby.showPlayNow", logged ? "true" : "false");
            Stage("lobby.isFirstSession", OnboardingState.IsFirstSession ? "true" : "false");
            Stage("lobby.offerTraining", logged && OnboardingState.ShouldOfferTraining ? "true" : "false");
        }

        private void OnStartTraining() {
            // Gives a player with no chosen car car number 1, marks training completed before the
            // room is created, and creates a room on the saved map while skipping the garage.
            if (MainMenu.s == null || !phpLogin.logged) return;
            UiSfxDirector.s?.OnQuickJoin();
            int savedMapIndex = PlayerPrefs.GetInt("LastLobbyMapIndex", 0);
            if (PlayerPrefs.GetInt("CarChoiceNum", 0) <= 0) {
                PlayerPrefs.SetInt("CarChoiceNum", 1);
                Game.chosenCarNum = 1;
            }
            OnboardingState.MarkTrainingCompleted();
            MainMenu.s.SetCreateRoomMap(savedMapIndex);
            MainMenu.s.createRoomSkipGarage(savedMapIndex);
        }

        private void OnSkipTraining() {
            // Records the skip, then runs quick-join directly, outside the scene cover that the
            // quick-join command uses.
            OnboardingState.MarkTrainingSkipped();
            OnQuickJoin();
        }

        /// <summary>
        /// Copies the provider snapshot into lobby rows, then, only while logged in, merges the
        /// pinned staff entries for the current login; a missing snapshot gives an empty list.
        /// </summary>
        private static List<LobbyFriendRows.Row> CurrentFriendRows() {
            var snapshot = SocialProvider.Current.FriendsSnapshot;
            var rows = new List<LobbyFriendRows.Row>();
            if (snapshot?.Friends != null) {
                foreach (var friend in snapshot.Friends) {
                    rows.Add(new LobbyFriendRows.Row {
                        UserId = friend.UserId,
                        Nickname = friend.Nickname,
                        Status = friend.Status,
                        Offline = friend.Offline,
                    });
                }
            }
            if (!phpLogin.logged) return rows;
            return LobbyFriendRows.MergePinnedStaff(rows, phpLogin.formLogin);
        }

        /// <summary>
        /// Plays the friend-online sound for each friend whose user id was not online in the
        /// previous pass, then rebuilds that set from the current rows. Example: previously {a},
        /// now a and b online gives one sound for b; until a snapshot has loaded no sound plays at
        /// all.
        /// </summary>
        private void StageFriends() {
            var snapshot = SocialProvider.Current.FriendsSnapshot;
            var rows = CurrentFriendRows();

            // Friend-online juice: detect new online transitions.
            foreach (var row in rows) {
                if (_friendsJuiceInitialized && !row.Offline && !string.IsNullOrEmpty(row.UserId)
                    && !_onlineFriendIds.Contains(row.UserId)) {
                    UiSfxDirector.s?.OnFriendOnline();
                }
            }
            _onlineFriendIds.Clear();
            foreach (var row in rows) {
                if (!row.Offline && !string.IsNullOrEmpty(row.UserId))
                    _onlineFriendIds.Add(row.UserId);
            }
            // Mark initialized after first snapshot load.
            if (snapshot != null && snapshot.Loaded) _friendsJuiceInitialized = true;

            Stage("lobby.friends", LobbyFriendRows.ToJsonArray(rows));
            Stage("lobby.social.provider", EscapeJson(snapshot != null ? snapshot.ProviderId ?? "unknown" : "unknown"));
            Stage("lobby.social.loaded", snapshot != null && snapshot.Loaded ? "true" : "false");
            // The empty message prefers the snapshot error, then its own empty message, then a
            // provider-specific default.
            string socialEmpty = snapshot != null ? snapshot.EmptyMessage : null;
            if (!string.IsNullOrEmpty(snapshot != null ? snapshot.Error : null)) {
                socialEmpty = snapshot.Error;
            }
            if (string.IsNullOrEmpty(socialEmpty)) {
                socialEmpty = LobbyFriendRows.DefaultEmptyMessage(
                    snapshot != null ? snapshot.ProviderId ?? "unknown" : "unknown");
            }
            Stage("lobby.social.emptyMessage", EscapeJson(socialEmpty ?? ""));

            // Only the oldest pending invite is shown; the others wait until it is accepted or
            // dismissed.
            if (_inviteQueue.HasPending) {
                var invite = _inviteQueue.Peek();
                Stage("lobby.hasInvite", "true");
                Stage("lobby.pendingInvite",
                    "{\"from\":" + EscapeJson(invite.FromNickname) +
                    ",\"roomId\":" + EscapeJson(invite.RoomId) +
                    ",\"mapName\":" + EscapeJson(invite.MapName) +
                    ",\"teamName\":" + EscapeJson(invite.TeamName ?? "") + "}");
            } else {
                Stage("lobby.hasInvite", "false");
                Stage("lobby.pendingInvite", "{}");
            }

            Stage("lobby.social.toast", EscapeJson(_socialToast ?? ""));
            Stage("lobby.social.activeDirectFriendId", EscapeJson(_activeDirectFriendId));
            Stage("lobby.dmActive", _dmActive ? "true" : "false");
            // Merged before the DM JSON is built, so staff mail arriving in this frame appears in
            // the same publish.
            MergeLobbyMailIntoDirectMessages();
            Stage("lobby.social.directMessages", DirectMessagesJson());
            Stage("lobby.friendRooms", FriendRoomsJson(rows));
            Stage("lobby.team", TeamJson());
            Stage("lobby.team.members", PartyMembersJson(rows));
            Stage("lobby.team.name", EscapeJson(string.IsNullOrEmpty(_teamName) ? ResolveDisplayNickname() : _teamName));
        }

        /// <summary>
        /// Merge staff lobby mail into the DM thread list so the recipient gets a
        /// persistent inbox entry they can read, not only a toast.
        /// </summary>
        private void MergeLobbyMailIntoDirectMessages() {
            // Each lobby mail with a non-empty id is added once as a staff DM under a conversation
            // keyed by the sender login. When no DM is open, the first new mail opens its
            // conversation and sets a toast; later mail in the same pass does not switch the open
            // thread.
            var chat = SuperChat.s;
            if (chat == null || chat.lobbyMail == null) return;
            foreach (LobbyMailRow mail in chat.lobbyMail) {
                if (mail == null || string.IsNullOrEmpty(mail.Id)) continue;
                string userId = LobbyMailUserIdPrefix + mail.FromLogin;
                // Deduped by mail id, since this merge runs from StageFriends on every publish; the
                // ids are kept apart from the rows, so a mail the 50-row cap dropped is not re-added.
                if (!_mergedMailIds.Add(mail.Id)) continue;
                AddDirectMessage(new DirectMessageRow {
                    UserId = userId,
                    SenderId = mail.FromLogin ?? "",
                    SenderName = mail.FromNickname ?? mail.FromLogin ?? "Staff",
                    Text = mail.Msg ?? "",
                    Mine = false,
                    FromMod = true,
                    IsStaff = true,
                    MailId = mail.Id,
                });
                if (!_dmActive) {
                    _dmActive = true;
                    _activeDirectFriendId = userId;
                    _socialToast = "Message from " + (mail.FromNickname ?? "Staff");
                }
            }
        }

        private void OnDirectMessageReceived(ChatMessage message) {
            // Messages without a sender id are ignored.
            if (message == null || string.IsNullOrWhiteSpace(message.SenderId)) {
                return;
            }
            // The decline sentinel sent by OnDismissRoomInvite is handled as a signal, not shown
            // as text: the sender leaves the party and a toast explains why.
            if (string.Equals(message.Text, "__TO_TEAM_DECLINE__", StringComparison.Ordinal)) {
                RemovePartyMember(message.SenderId);
                _socialToast = (message.SenderName ?? "Friend") + " declined the team invite";
                PublishNow();
                return;
            }
            AddDirectMessage(new DirectMessageRow {
                UserId = message.SenderId,
                SenderId = message.SenderId,
                SenderName = string.IsNullOrWhiteSpace(message.SenderName) ? "Friend" : message.SenderName,
                Text = message.Text ?? "",
                Mine = false,
                FromMod = false,
                IsStaff = false,
            });
            _socialToast = "Message from " + (string.IsNullOrWhiteSpace(message.SenderName) ? "Friend" : message.SenderName);
            PublishNow();
        }

        /// <summary>
        /// Keeps only the newest 50 rows, e.g. the 51st message removes the oldest single row.
        /// </summary>
        private void AddDirectMessage(DirectMessageRow row) {
            _directMessages.Add(row);
            if (_directMessages.Count > 50) {
                _directMessages.RemoveRange(0, _directMessages.Count - 50);
            }
        }

        /// <summary>
        /// Returns only rows of the open conversation, matched ordinally; with no open conversation
        /// it returns an empty array. Staff status is true for rows flagged as staff or from a
        /// moderator.
        /// </summary>
        private string DirectMessagesJson() {
            var rows = new List<string>(_directMessages.Count);
            foreach (var row in _directMessages) {
                if (string.IsNullOrEmpty(_activeDirectFriendId) || !string.Equals(row.UserId, _activeDirectFriendId, StringComparison.Ordinal)) {
                    continue;
                }
                rows.Add(
                    "{\"userId\":" + EscapeJson(row.UserId ?? "") +
                    ",\"senderId\":" + EscapeJson(row.SenderId ?? "") +
                    ",\"senderName\":" + EscapeJson(row.SenderName ?? "") +
                    ",\"text\":" + EscapeJson(row.Text ?? "") +
                    ",\"mine\":" + (row.Mine ? "true" : "false") +
                    ",\"fromMod\":" + (row.FromMod ? "true" : "false") +
                    ",\"isStaff\":" + ((row.IsStaff || row.FromMod) ? "true" : "false") +
                    ",\"isAdmin\":" + (ChatCore.IsAdmin(row.SenderId) ? "true" : "false") +
                    ",\"staffRole\":" + EscapeJson(ChatCore.StaffRole(row.SenderId, row.FromMod)) + "}");
            }
            return "[" + string.Join(",", rows) + "]";
        }

        /// <summary>
        /// Only friends with a user id and a known room presence appear; others are left out rather
        /// than sent with empty fields.
        /// </summary>
        private static string FriendRoomsJson(List<LobbyFriendRows.Row> friends) {
            var rows = new List<string>();
            foreach (var friend in friends) {
                if (string.IsNullOrEmpty(friend.UserId)) continue;
                SocialRoomPresence presence;
                if (SocialProvider.Current.TryGetFriendRoom(friend.UserId, out presence) && presence != null) {
                    rows.Add(
                        "{\"userId\":" + EscapeJson(friend.UserId) +
                        ",\"roomId\":" + EscapeJson(presence.RoomId ?? "") +
                        ",\"mapName\":" + EscapeJson(presence.MapName ?? "") + "}");
                }
            }
            return "[" + string.Join(",", rows) + "]";
        }

        /// <summary>
        /// Lists the players of the current room; outside a room the member list is empty. A member
        /// row is locked for every client that is not the master and for the player's own row, so
        /// only the master can manage other members.
        /// </summary>
        private static string TeamJson() {
            var players = NetworkSession.InRoom ? NetworkSession.Players : Array.Empty<NetworkPlayer>();
            var rows = new List<string>();
            if (players != null) {
                foreach (var player in players) {
                    if (player == null) continue;
                    rows.Add(
                        "{\"actorId\":" + player.ActorId +
                        ",\"userId\":" + EscapeJson(player.UserId ?? "") +
                        ",\"nickname\":" + EscapeJson(GuestNickname.IsUnassigned(player.NickName) ? "Player" : (player.NickName ?? "Player")) +
                        ",\"master\":" + (player.IsMasterClient ? "true" : "false") +
                        ",\"local\":" + (player.IsLocal ? "true" : "false") +
                        ",\"locked\":" + ((!NetworkSession.IsMasterClient || player.IsLocal) ? "true" : "false") + "}");
                }
            }
            return "{\"inRoom\":" + (NetworkSession.InRoom ? "true" : "false") +
                   ",\"canManage\":" + (NetworkSession.InRoom && NetworkSession.IsMasterClient ? "true" : "false") +
                   ",\"roomId\":" + EscapeJson(NetworkSession.InRoom && NetworkSession.Room != null ? NetworkSession.Room.Name : "") +
                   ",\"members\":[" + string.Join(",", rows) + "]}";
        }

        /// <summary>
        /// Ignores invites without a room id and invites the queue refuses. The toast reports
        /// whether the oldest invite was replaced or how many are pending, e.g. a third invite
        /// reads "... invited you — 3 invites pending".
        /// </summary>
        private void OnRoomInviteReceived(SocialRoomInvite invite) {
            if (invite == null || string.IsNullOrEmpty(invite.RoomId)) return;
            SocialRoomInvite dropped;
            if (!_inviteQueue.Enqueue(invite, out dropped)) {
                return;
            }
            if (dropped != null) {
                _socialToast = invite.FromNickname + " invited you (replaced oldest pending invite)";
            } else if (_inviteQueue.Count > 1) {
                _socialToast = invite.FromNickname + " invited you — " + _inviteQueue.Count + " invites pending";
            } else {
                _socialToast = invite.FromNickname + " invited you to a room";
            }
            PublishNow();
        }

        /// <summary>
        /// Clamps into the map list before saving, e.g. index 12 with 10 maps saves 9 and -1 saves
        /// 0.
        /// </summary>
        private void SaveLastMapIndex(int mapIndex) {
            if (GameData.s?.settings?.maps == null) return;
            int clamped = Mathf.Clamp(mapIndex, 0, GameData.s.settings.maps.Length - 1);
            PlayerPrefs.SetInt("LastLobbyMapIndex", clamped);
        }

        /// <summary>
        /// Saves the index of the first map whose name matches exactly; an unknown name saves
        /// nothing.
        /// </summary>
        private void SaveLastMapByName(string mapName) {
            if (GameData.s?.settings?.maps == null || string.IsNullOrEmpty(mapName)) return;
            var maps = GameData.s.settings.maps;
            for (int i = 0; i < maps.Length; i++) {
                if (maps[i] != null && maps[i].name == mapName) {
                    SaveLastMapIndex(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Returns an empty string for a missing map list, an out-of-range index or a null entry,
        /// so callers never throw on a stale saved index.
        /// </summary>
        private string ResolveMapName(int mapIndex) {
            if (GameData.s?.settings?.maps == null) return "";
            var maps = GameData.s.settings.maps;
            if (mapIndex < 0 || mapIndex >= maps.Length || maps[mapIndex] == null) return "";
            return maps[mapIndex].name;
        }

        /// <summary>
        /// Only a numeric mapIndex changes the selection; MainMenu receives the truncated value.
        /// </summary>
        private void OnSetRoomMap(SimpleJson payload) {
            if (MainMenu.s == null) return;
            if (payload?.GetFloat("mapIndex") is float mapIndex) {
                UiSfxDirector.s?.OnTabChange();
                MainMenu.s.SetCreateRoomMap((int)mapIndex);
            }
        }

        /// <summary>
        /// A missing or non-numeric value is ignored.
        /// </summary>
        private void OnSetRoomMinLevel(SimpleJson payload) {
            if (MainMenu.s == null) return;
            if (payload?.GetFloat("value") is float v)
                MainMenu.s.SetRoomMinLevel((int)v);
        }

        private void OnSetRoomMaxLevel(SimpleJson payload) {
            if (MainMenu.s == null) return;
            if (payload?.GetFloat("value") is float v)
                MainMenu.s.SetRoomMaxLevel((int)v);
        }

        /// <summary>
        /// Only a boolean "enabled" changes the private flag; any other payload leaves it as it
        /// was.
        /// </summary>
        private void OnSetRoomPrivate(SimpleJson payload) {
            if (GameData.s == null) return;
            if (payload?.GetBool("enabled") is bool b)
                GameData.s.choices.chosePrivateRoom = b;
        }

        /// <summary>
        /// A missing value clears the room name.
        /// </summary>
        private void OnSetRoomName(SimpleJson payload) {
            if (MainMenu.s == null) return;
            MainMenu.s.SetCreateRoomName(payload?.GetString("value") ?? "");
        }

        /// <summary>
        /// Changes the tab without touching the DM or thread state, unlike OnSetTab.
        /// </summary>
        private void OnSetFilter(SimpleJson payload) {
            if (MainMenu.s == null || payload == null) return;
            string tab = payload.GetString("tab") ?? "Lobby";
            UiSfxDirector.s?.OnTabChange();
            MainMenu.s.setTab(tab);
            PublishNow();
        }

        /// <summary>
        /// Leaving Chat closes both the DM and the open thread. Switching to Chat closes the DM
        /// unless keepDm is a non-empty string, and leaves any open thread in place.
        /// </summary>
        private void OnSetTab(SimpleJson payload) {
            if (MainMenu.s == null || payload == null) return;
            string tab = payload.GetString("tab") ?? "Chat";
            if (!string.Equals(tab, "Chat", StringComparison.Ordinal)) {
                _dmActive = false;
                _chatThreads.Close();
            } else if (string.Equals(tab, "Chat", StringComparison.Ordinal)
                       && string.IsNullOrEmpty(payload.GetString("keepDm"))) {
                _dmActive = false;
            }
            UiSfxDirector.s?.OnTabChange();
            MainMenu.s.setTab(tab);
            PublishNow();
        }

        /// <summary>
        /// Only non-empty fields overwrite the stored form values, so a payload with just a
        /// password keeps the previous login and nickname.
        /// </summary>
        private void OnLogin(SimpleJson payload) {
            if (phpLogin.s == null || payload == null) return;
            string username = payload.GetString("username") ?? "";
            string password = payload.GetString("password") ?? "";
            string nickname = payload.GetString("nickname") ?? "";
            if (username.Length > 0) phpLogin.formLogin = username;
            if (password.Length > 0) phpLogin.formPassword = password;
            if (nickname.Length > 0) phpLogin.formNickname = nickname;
            UiSfxDirector.s?.OnLogin();
            phpLogin.s.startLogin();
        }

        #region Social OAuth
        private void OnOAuthGoogle() {
            OpenBrariviaUrl(BrariviaOAuthGoogleUrl, "Opening Google sign-in…");
        }

        private void OnOAuthDiscord() {
            OpenBrariviaUrl(BrariviaOAuthDiscordUrl, "Opening Discord sign-in…");
        }

        /// <summary>
        /// Any non-empty message from the portal auth prompt becomes the login form text; the
        /// publish always runs so the overlay reflects the outcome.
        /// </summary>
        private void OnCrazyLogin() {
            CrazyAuthBridge.RequestShowAuthPrompt(message => {
                if (phpLogin.s != null && !string.IsNullOrEmpty(message))
                    phpLogin.s.formText = message;
                PublishNow();
            });
        }

        /// <summary>
        /// The toast names the profile being opened, then the fixed profile URL goes through the
        /// allowlisted open path.
        /// </summary>
        private void OnOpenProfile(SimpleJson payload) {
            string label = payload?.GetString("nickname") ?? phpLogin.formNickname ?? "";
            _socialToast = string.IsNullOrEmpty(label) ? "Opening profile…" : "Profile: " + label;
            PublishNow();
            OpenBrariviaUrl(BrariviaProfileUrl, null);
        }
        #endregion

        /// <summary>
        /// The toast is published before the URL checks, so a refused URL still shows it; a URL the
        /// allowlist rejects is logged and not opened.
        /// </summary>
        private void OpenBrariviaUrl(string url, string toast) {
            if (toast != null) {
                _socialToast = toast;
                PublishNow();
            }
            if (url.Length == 0) return;
            if (!OpenUrlAllowlist.IsAllowed(url)) {
                Debug.LogWarning("[LobbyUIBridge] refused external URL (scheme/host gate): " + url);
                return;
            }
            Application.OpenURL(url);
        }

        /// <summary>
        /// An empty value is ignored; PlayerNicknameService handles everything else.
        /// </summary>
        private void OnEditNickname(SimpleJson payload) {
            string raw = payload?.GetString("value") ?? "";
            if (raw.Length == 0) return;
            PlayerNicknameService.Apply(raw);
            PublishNow();
        }

        /// <summary>
        /// Accepts exactly two characters with no further validation, saves them locally first and
        /// then starts the remote save coroutine by name on the phpLogin instance.
        /// </summary>
        private void OnChooseFlag(SimpleJson payload) {
            string code = payload?.GetString("code") ?? "";
            if (code.Length != 2) return;
            PlayerPrefs.SetString("CountryCode", code);
            // Best-effort remote upload; never blocks the local preference switch.
            if (phpLogin.s != null)
                phpLogin.s.StartCoroutine("savePlayerCountryCode");
        }

        /// <summary>
        /// Sets newAccount mode before startLogin, so the login flow runs as a registration.
        /// </summary>
        private void OnRegister(SimpleJson payload) {
            if (phpLogin.s == null || payload == null) return;
            string username = payload.GetString("username") ?? "";
            string password = payload.GetString("password") ?? "";
            string nickname = payload.GetString("nickname") ?? "";
            if (username.Length > 0) phpLogin.formLogin = username;
            if (password.Length > 0) phpLogin.formPassword = password;
            if (nickname.Length > 0) phpLogin.formNickname = nickname;
            OnSetLoginMode("newAccount");
            UiSfxDirector.s?.OnLogin();
            phpLogin.s.startLogin();
        }

        /// <summary>
        /// Plays the login sound even when no phpLogin instance exists to start guest play.
        /// </summary>
        private void OnPlayAsGuest() {
            UiSfxDirector.s?.OnLogin();
            if (phpLogin.s != null) phpLogin.s.playAsGuest();
        }

        private void OnLogout() {
            phpLogin.logout();
        }

        /// <summary>
        /// Only "newAccount" and "connecting" survive; any other mode becomes "login", e.g. "foo"
        /// maps to the login screen. The mode is set on phpLogin and, when a LoginPanel exists,
        /// mirrored onto its screen.
        /// </summary>
        private void OnSetLoginMode(string mode) {
            string canonical = mode == "newAccount" || mode == "connecting" ? mode : PhaseLogin;
            if (phpLogin.s != null) phpLogin.s.guiMode = canonical;
            UiSfxDirector.s?.OnTabChange();

            // The auth card screens live on LoginPanel, so mirror the mode onto
            // its screen switch.
            if (LoginPanel.s == null) return;
            switch (canonical) {
                case "newAccount":
                    LoginPanel.s.SetMode(LoginPanel.LoginPanelMode.NewAccount);
                    break;
                case "connecting":
                    LoginPanel.s.SetMode(LoginPanel.LoginPanelMode.Connecting);
                    break;
                default:
                    LoginPanel.s.SetMode(LoginPanel.LoginPanelMode.Login);
                    break;
            }
        }

        /// <summary>
        /// The URL from the payload is used when present, otherwise the version gate URL. An exact
        /// match with the gate URL skips the allowlist; any other URL must pass it.
        /// </summary>
        private void OnOpenDownloadUrl(SimpleJson payload) {
            string url = payload?.GetString("url") ?? _versionGateUrl ?? "";
            if (url.Length == 0) return;
            // The version gate's own download URL comes from gameInfo.php; any
            // other URL from the page goes through the same gate as open-url.
            if (!string.Equals(url, _versionGateUrl, StringComparison.Ordinal)
                && !OpenUrlAllowlist.IsAllowed(url)) {
                Debug.LogWarning("[LobbyUIBridge] open-download-url refused URL (scheme/host gate): " + url);
                return;
            }
            Application.OpenURL(url);
        }

        /// <summary>
        /// Every page-supplied URL must pass the allowlist before Application.OpenURL.
        /// </summary>
        private void OnOpenUrl(SimpleJson payload) {
            string url = payload?.GetString("url") ?? "";
            if (url.Length == 0) return;
            // An injected bridge command must not escape the page —
            // no javascript:/data:, and only known storefront/Brarivia/PHP hosts.
            if (!OpenUrlAllowlist.IsAllowed(url)) {
                Debug.LogWarning("[LobbyUIBridge] open-url refused URL (scheme/host gate): " + url);
                return;
            }
            Application.OpenURL(url);
        }

        /// <summary>
        /// A picked file shows at once as a local data: URL preview, even when an upload is already
        /// pending or validation later fails. Only one upload runs at a time. TryCreate builds and
        /// validates the signed envelope, with guests and unregistered accounts flagged, and its
        /// error becomes the toast. The callback ignores results whose request id has been
        /// superseded, and replaces the preview with the stored URL on success.
        /// </summary>
        private void OnUploadProfileMedia(SimpleJson payload, ProfileMediaKind kind) {
            // The image/jpeg default applies only to the preview URL; TryCreate receives the raw
            // contentType value, which may be null.
            string contentType = payload?.GetString("contentType") ?? "image/jpeg";
            string inlineBase64 = payload?.GetString("base64");
            if (!string.IsNullOrWhiteSpace(inlineBase64)) {
                // Show the picked file as a local preview right away; the upload
                // below replaces it with the stored URL.
                string dataUrl = "data:" + contentType + ";base64," + inlineBase64;
                if (kind == ProfileMediaKind.Avatar) _avatarUrl = dataUrl;
                else _bannerUrl = dataUrl;
                _socialToast = "Photo updated.";
                PublishNow();
            }
            if (_profileMediaUploadInFlight) return;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            ProfileMediaUploadEnvelope envelope;
            string validationError;
            if (!ProfileMediaUpload.TryCreate(
                kind,
                phpLogin.formLogin,
                phpLogin.scoreKey,
                phpLogin.scoreKeyExp,
                phpLogin.isGuest || !phpLogin.IsRegisteredAccount,
                payload?.GetString("filename"),
                payload?.GetString("contentType"),
                payload?.GetString("base64"),
                now,
                out envelope,
                out validationError)) {
                _socialToast = validationError;
                PublishNow();
                return;
            }

            string endpoint = ResolveProfileMediaEndpoint();
            _profileMediaUploadInFlight = true;
            int requestId = ++_profileMediaUploadRequestId;
            StartCoroutine(ProfileMediaUpload.Post(endpoint, envelope, (result) => {
                if (requestId != _profileMediaUploadRequestId) return;
                _profileMediaUploadInFlight = false;
                if (result == null || !result.Ok) {
                    _socialToast = result?.Error ?? "Profile media upload failed.";
                } else if (kind == ProfileMediaKind.Avatar) {
                    _avatarUrl = result.Url;
                    _socialToast = "Avatar updated.";
                } else {
                    _bannerUrl = result.Url;
                    _bannerUnderReview = result.UnderReview;
                    // A successful banner upload also records the review flag returned by the
                    // server.
                    _socialToast = "Banner updated. YOUR PHOTO IS UNDER REVIEW.";
                }
                PublishNow();
            }));
        }

        /// <summary>
        /// An explicit endpoint wins; otherwise profileMedia.php is appended directly to
        /// phpLogin.phpPath.
        /// </summary>
        private string ResolveProfileMediaEndpoint() {
            if (!string.IsNullOrWhiteSpace(profileMediaEndpoint)) return profileMediaEndpoint;
            return phpLogin.phpPath + "profileMedia.php";
        }

        /// <summary>
        /// Starts a reward ad when a RewardAd instance exists.
        /// </summary>
        private void OnOfferRewardConfirm() {
            if (RewardAd.s == null) return;
            RewardAd.s.startRewardAd();
        }

        private void OnOfferRewardCancel() { }

        /// <summary>
        /// The open command only proceeds when the login qualifies for the reward, unlike the
        /// confirm command.
        /// </summary>
        private void OnOpenOfferReward() {
            if (!DailyEarnXP.loginIsQualified) return;
            OnOfferRewardConfirm();
        }

        /// <summary>
        /// Refuses in portal mode, without a chat instance or with empty text; otherwise the text
        /// goes to SuperChat unchanged.
        /// </summary>
        private void OnSendChatMessage(SimpleJson payload) {
            // Portal mode: chat must stay silent — refuse even if a stale
            // DOM harness somehow fires a command.
            if (PortalPolicy.ChatDisabled) return;
            string text = payload?.GetString("text") ?? "";
            var chat = SuperChat.s;
            if (chat == null || text.Length == 0) return;
            UiSfxDirector.s?.OnChatSend();
            chat.SendChatText(text);
        }

        private void OnOpenChatThread(SimpleJson payload) {
            // The root id may arrive as a string or a number; missing or non-positive ids are
            // ignored.
            if (!TryReadLong(payload, "rootId", out long rootId) || rootId <= 0) return;
            _dmActive = false;
            MainMenu.s?.setTab("Chat");
            // The root message is looked up among the loaded chat rows and serialized here; when
            // it is not loaded, "null" is passed and the thread opens without a root preview.
            // createdAt is always an empty string.
            string rootJson = "null";
            var chat = SuperChat.s;
            if (chat != null && chat.msgBtns != null) {
                foreach (var btn in chat.msgBtns) {
                    if (btn == null || btn.id != rootId) continue;
                    string msg = ChatCore.ResolveDisplayMessage(
                        btn.msgText ?? "",
                        btn.msgEn ?? "",
                        btn.translated && !string.IsNullOrEmpty(btn.msgEn));
                    var sb = new StringBuilder();
                    sb.Append("{");
                    sb.Append("\"id\":").Append(btn.id).Append(",");
                    sb.Append("\"login\":").Append(EscapeJson(btn.login ?? "")).Append(",");
                    sb.Append("\"nickname\":").Append(EscapeJson(btn.nickname ?? "")).Append(",");
                    sb.Append("\"message\":").Append(EscapeJson(msg)).Append(",");
                    sb.Append("\"createdAt\":\"\",");
                    sb.Append("\"replyCount\":").Append(_chatThreads.ReplyCount(btn.id));
                    sb.Append("}");
                    rootJson = sb.ToString();
                    break;
                }
            }
            // The first publish shows the opening state at once; the coroutine publishes again
            // when the thread data arrives.
            StartCoroutine(_chatThreads.Open(rootId, rootJson, PublishNow));
            PublishNow();
        }

        private void OnReplyChatThread(SimpleJson payload) {
            string text = payload?.GetString("text") ?? "";
            // Whitespace-only replies are ignored, though the untrimmed text is what gets sent.
            if (text.Trim().Length == 0) return;
            StartCoroutine(_chatThreads.Reply(text, PublishNow));
        }

        private void OnCloseChatThread() {
            _chatThreads.Close();
            PublishNow();
        }

        /// <summary>
        /// Tries the string form first, which parses exactly, then the float form truncated to
        /// long. A JSON number above 16,777,216 may not keep its exact value through the float
        /// step.
        /// </summary>
        private static bool TryReadLong(SimpleJson payload, string key, out long value) {
            value = 0;
            if (payload == null) return false;
            var asString = payload.GetString(key);
            if (!string.IsNullOrEmpty(asString) && long.TryParse(asString, out value)) {
                return true;
            }
            if (payload.GetFloat(key) is float f) {
                value = (long)f;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Delete prefers the message id; kick and ban prefer the login and fall back to the id; a
        /// payload with neither does nothing.
        /// </summary>
        private void OnModAction(SimpleJson payload, string command) {
            var chat = SuperChat.s;
            if (chat == null) return;
            string id = payload?.GetString("id") ?? "";
            string login = payload?.GetString("login") ?? "";
            if (command == "delete" && id.Length > 0) {
                chat.ModActionById(id, command);
            } else if (login.Length > 0) {
                chat.ModActionByLogin(login, command);
            } else if (id.Length > 0) {
                chat.ModActionById(id, command);
            }
        }

        /// <summary>
        /// Alpha 0 with input off hides the canvas without deactivating it, so scripts on it keep
        /// running; the backdrop child is then exempted to stay visible.
        /// </summary>
        private void HideLegacyCanvas() {
            var group = GetOrAddLegacyCanvasGroup();
            group.enabled = true;
            group.alpha = 0f;
            group.interactable = false;
            group.blocksRaycasts = false;
            ExemptFromLegacyHide(legacyBackdropName);
        }

        /// <summary>
        /// Restoring does not undo a backdrop exemption added earlier; the exempted child keeps its
        /// own CanvasGroup.
        /// </summary>
        private void RestoreLegacyCanvas() {
            var group = GetOrAddLegacyCanvasGroup();
            group.enabled = true;
            group.alpha = 1f;
            group.interactable = true;
            group.blocksRaycasts = true;
        }

        /// <summary>
        /// Reuses an existing CanvasGroup on the canvas or adds one, so hide and restore always
        /// have one to configure.
        /// </summary>
        private CanvasGroup GetOrAddLegacyCanvasGroup() {
            var group = legacyCanvas.GetComponent<CanvasGroup>();
            if (group == null)
                group = legacyCanvas.gameObject.AddComponent<CanvasGroup>();
            return group;
        }

        /// <summary>
        /// Keep a named child of the legacy canvas visible while the rest is
        /// hidden, by giving it its own CanvasGroup (ignoreParentGroups, full
        /// alpha). No-op when the child is not found.
        /// </summary>
        private void ExemptFromLegacyHide(string childName) {
            // Searches every descendant, inactive ones included, and takes the first name match;
            // when nothing matches it only logs, and the backdrop is hidden along with the rest.
            if (string.IsNullOrEmpty(childName) || legacyCanvas == null) return;
            Transform child = null;
            var all = legacyCanvas.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++) {
                if (all[i].name == childName) { child = all[i]; break; }
            }
            if (child == null) {
                Debug.LogWarning("[LobbyUIBridge] legacyBackdropName '" + childName
                    + "' not found under " + legacyCanvas.name
                    + " — the lobby backdrop will be hidden with the legacy chrome.");
                return;
            }
            var group = child.GetComponent<CanvasGroup>();
            if (group == null)
                group = child.gameObject.AddComponent<CanvasGroup>();
            group.enabled = true;
            // ignoreParentGroups lets this child stay at full alpha under the canvas group's alpha
            // 0, while input stays off so it cannot intercept clicks meant for the overlay.
            group.ignoreParentGroups = true;
            group.alpha = 1f;
            group.interactable = false;
            group.blocksRaycasts = false;
        }

        /// <summary>
        /// Hides only when the field allows it and the React UI system prefers the React lobby.
        /// </summary>
        private bool ShouldHideLegacyCanvas() {
            if (!hideLegacyCanvas) return false;
            return ReactUiSystem.PreferReactLobby();
        }

        // ---- Team invites + party slots ----

        private System.Collections.IEnumerator InvitePartyAfterRoomCreated() {
            // Waits up to 12 seconds of real time for the room to exist, one frame per check; on
            // timeout it stops without inviting anyone. The slots are copied to an array first so
            // party changes made during the invites do not disturb the loop.
            float deadline = Time.realtimeSinceStartup + 12f;
            while (!NetworkSession.InRoom && Time.realtimeSinceStartup < deadline)
                yield return null;
            if (!NetworkSession.InRoom || NetworkSession.Room == null) yield break;
            string roomId = NetworkSession.Room.Name;
            string mapName = NetworkSession.Room.CustomProperties["levelName"] as string ?? "";
            string senderTeam = string.IsNullOrEmpty(_teamName) ? ResolveDisplayNickname() : _teamName;
            var slots = _partySlots.ToArray();
            foreach (var slot in slots) {
                if (slot == null || string.IsNullOrEmpty(slot.UserId)) continue;
                SocialProvider.Current.InviteFriendToRoom(slot.UserId, roomId, mapName, result => {
                    if (result != null && result.Ok) UiSfxDirector.s?.OnInvite();
                }, senderTeam);
            }
        }

        private void OnAddTeamFriend(SimpleJson payload) {
            // Checks run in order: a non-empty id, not the player's own social id, room left in
            // the party of 4, not already a member; each refusal sets its own toast.
            string userId = payload?.GetString("userId") ?? "";
            string nickname = payload?.GetString("nickname") ?? payload?.GetString("username") ?? "Friend";
            if (string.IsNullOrEmpty(userId)) return;
            string selfId = SocialProvider.Current.Session?.UserId ?? "";
            if (!string.IsNullOrEmpty(selfId) && string.Equals(userId, selfId, StringComparison.Ordinal)) {
                _socialToast = "You cannot add yourself.";
                PublishNow();
                return;
            }
            if (_partySlots.Count >= 4) {
                _socialToast = "Team is full.";
                PublishNow();
                return;
            }
            foreach (var existing in _partySlots) {
                if (existing != null && string.Equals(existing.UserId, userId, StringComparison.Ordinal)) {
                    _socialToast = "Already on the team.";
                    PublishNow();
                    return;
                }
            }
            _partySlots.Add(new PartySlot { UserId = userId, Nickname = nickname });
            PublishNow();
        }

        private void OnRenameTeam(SimpleJson payload) {
            // Trims and caps the name at 24 characters, e.g. "  Night Owls  " becomes "Night
            // Owls"; a name that is empty after trimming is ignored.
            string raw = payload?.GetString("name") ?? payload?.GetString("value") ?? "";
            string name = raw.Trim();
            if (name.Length == 0) return;
            if (name.Length > 24) name = name.Substring(0, 24);
            _teamName = name;
            PlayerPrefs.SetString("LobbyTeamName", name);
            PublishNow();
        }

        /// <summary>
        /// Removes every slot with that user id, ordinally matched.
        /// </summary>
        private void RemovePartyMember(string userId) {
            if (string.IsNullOrEmpty(userId)) return;
            _partySlots.RemoveAll(slot => slot != null && string.Equals(slot.UserId, userId, StringComparison.Ordinal));
        }

        /// <summary>
        /// Presence is "room" when the provider knows the member's room or their friend status is
        /// in-game or live, "lobby" when they are an online friend, and "offline" otherwise. An
        /// unassigned nickname is replaced by the friend's known nickname, and failing that by
        /// "Friend".
        /// </summary>
        private string PartyMembersJson(List<LobbyFriendRows.Row> friends) {
            var rows = new List<string>();
            foreach (var slot in _partySlots) {
                if (slot == null || string.IsNullOrEmpty(slot.UserId)) continue;
                string presence = "offline";
                string nickname = slot.Nickname;
                bool isFriend = false;
                LobbyFriendRows.Row friendRow = default(LobbyFriendRows.Row);
                if (friends != null) {
                    foreach (var f in friends) {
                        if (f.UserId != slot.UserId) continue;
                        friendRow = f;
                        isFriend = true;
                        break;
                    }
                }
                SocialRoomPresence roomPresence;
                if (SocialProvider.Current.TryGetFriendRoom(slot.UserId, out roomPresence)
                    || (isFriend && (friendRow.Status == "in-game" || friendRow.Status == "live"))) {
                    presence = "room";
                } else if (isFriend && !friendRow.Offline) {
                    presence = "lobby";
                }
                if (GuestNickname.IsUnassigned(nickname) && isFriend
                    && !GuestNickname.IsUnassigned(friendRow.Nickname)) {
                    nickname = friendRow.Nickname;
                }
                if (GuestNickname.IsUnassigned(nickname)) nickname = "Friend";
                rows.Add(
                    "{\"userId\":" + EscapeJson(slot.UserId) +
                    ",\"nickname\":" + EscapeJson(nickname) +
                    ",\"presence\":" + EscapeJson(presence) + "}");
            }
            return "[" + string.Join(",", rows) + "]";
        }

        /// <summary>
        /// Logs out a signed-in player first so the new-account screen starts from a logged-out
        /// state.
        /// </summary>
        private void OnCreateAccount() {
            if (phpLogin.logged) {
                phpLogin.logout();
            }
            OnSetLoginMode("newAccount");
        }

        private void OnSaveAdminUiSettings(SimpleJson payload) {
            // Requires a registered moderator session, non-blank settings JSON and an unexpired
            // score key; each failure sets a toast instead of posting. The same timestamp checked
            // here is passed on and signed.
            if (!phpLogin.IsRegisteredAccount || SuperChat.s == null || !SuperChat.s.isMod) {
                _socialToast = "Admin save requires a moderator session.";
                PublishNow();
                return;
            }
            string json = payload?.GetString("json") ?? payload?.GetString("settings") ?? "";
            if (string.IsNullOrWhiteSpace(json)) {
                _socialToast = "Nothing to save.";
                PublishNow();
                return;
            }
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (phpLogin.scoreKeyExp <= now || string.IsNullOrEmpty(phpLogin.scoreKey)) {
                _socialToast = "Your login session has expired. Please re-login.";
                PublishNow();
                return;
            }
            StartCoroutine(PostAdminUiSettings(json, now));
        }

        /// <summary>
        /// Posts the settings signed with the account's score key. The nonce is a GUID in "N"
        /// format, which is exactly 32 hex characters, so the Substring keeps all of it. The
        /// canonical string joins a fixed tag, the login, the SHA-256 hex digest of the UTF-8 JSON,
        /// the nonce and the timestamp with "|", and its HMAC-SHA256 goes in the sig field. The
        /// form carries the login, JSON, timestamp and nonce, the values the signature covers. The
        /// request outcome becomes the toast.
        /// </summary>
        private IEnumerator PostAdminUiSettings(string json, long now) {
            string endpoint = phpLogin.phpPath + "saveLobbyUiConfig.php";
            if (!Uri.IsWellFormedUriString(endpoint, UriKind.Absolute)) {
                _socialToast = "Admin persist endpoint is not configured.";
                PublishNow();
                yield break;
            }
            string nonce = Guid.NewGuid().ToString("N").Substring(0, 32);
            string digest;
            using (var sha = SHA256.Create()) {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(json));
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                digest = sb.ToString();
            }
            string canonical = "lobby-ui-config|" + phpLogin.formLogin + "|" + digest + "|" + nonce + "|"
                + now.ToString(CultureInfo.InvariantCulture);
            string sig = ProfileMediaUpload.HmacSha256Hex(phpLogin.scoreKey, canonical);
            var form = new WWWForm();
            form.AddField("login", phpLogin.formLogin);
            form.AddField("json", json);
            form.AddField("ts", now.ToString(CultureInfo.InvariantCulture));
            form.AddField("nonce", nonce);
            form.AddField("sig", sig);
            using (var request = UnityWebRequest.Post(endpoint, form)) {
                yield return request.SendWebRequest();
                _socialToast = request.result == UnityWebRequest.Result.Success
                    ? "Lobby chrome saved for everyone."
                    : (request.error ?? "Admin save failed.");
                PublishNow();
            }
        }
    }
}
