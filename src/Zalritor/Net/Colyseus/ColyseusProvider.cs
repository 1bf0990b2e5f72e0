using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Colyseus;
using Zalritor.Net.Colyseus.Wire;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Zalritor.Net.Colyseus
{
    /// <summary>
    /// Zalritor.Net backend for Colyseus servers.
    ///
    /// Wire convention:
    ///
    ///   PLAYER → SERVER (untyped .Send):
    ///     "instantiate"       {prefabName, position, rotation, data}
    ///     "rpc"               {viewId, methodName, target, targetActorId?, args}
    ///     "stream"            {viewId, payload}
    ///     "raiseEvent"        {code, content, target, cache}
    ///     "transferOwnership" {viewId, newOwnerActorId}
    ///     "setRoomProps"      {props:{key:val}}
    ///     "setPlayerProps"    {actorId, props:{key:val}}
    ///     "ping"              {}
    ///
    ///   SERVER → PLAYER:
    ///     "welcome"         {actorNumber, master, roster[], roomProps{}, maxPlayers, cachedEvents[], viewBacklog[]}
    ///     "roster"          {players[], master}
    ///     "roomState"       {props{}}
    ///     "spawn"           {viewId, ownerActorId, prefabName, position, rotation, data}
    ///     "despawn"         {viewId}
    ///     "rpc"             {viewId, methodName, args, senderActorId}
    ///     "stream"          {viewId, senderActorId, payload}
    ///     "event"           {code, content, senderActorId}
    ///     "ownership"       {viewId, newOwnerActorId}
    ///     "masterSwitched"  {newMasterActorId}
    ///     "pong"            {}
    ///     "matchResult"     {...}
    ///     room.OnLeave      (close code -> local cleanup)
    /// </summary>
    public class ColyseusProvider : INetworkProvider, IDisposable
    {
        private const string TAG = "[ColyseusProvider]";

        private const float JoinMatchmakeTimeoutSecs = 30f;

        private readonly string _endpoint;
        private readonly NetworkPrefabRegistry _prefabs;
        private readonly SOA.IntVar _sendRateVar;

        // The shared matchmaking room is resolved per game version by
        // ColyseusBootstrap.ResolveRoomName in ConnectFlow, since the version is
        // only handed to Connect() at runtime.
        private string _roomName = "zalritor";
        // Game namespace, stamped on every join so the server keeps each app's
        // partitioned rows isolated.
        private string _gameKey = "";
        // Game version token, captured by ConnectFlow. Stamped on every join as
        // "gameVersion" so a client on a different version is routed into a different room.
        private string _gameVersion = "";

        private ColyseusClient _client;
        private ColyseusRoom<NoState> _room;
        private bool _connecting;
        private bool _connected;
        // In-flight join connect tasks, tracked so Dispose can reap any task that
        // completes after the provider has been torn down.
        private readonly HashSet<Task<ColyseusRoom<NoState>>> _pendingJoins = new HashSet<Task<ColyseusRoom<NoState>>>();

        private int _localActorId = 0;
        private int? _masterActorId;

        private readonly Room _currentRoom = new Room("", 16);
        private readonly Dictionary<int, NetworkPlayer> _players = new Dictionary<int, NetworkPlayer>();
        // The local player's properties sent but not yet seen back in a roster: a roster the server
        // sent before merging them must not roll the local copy back to older values.
        private readonly NetworkProperties _unechoedLocalProps = new NetworkProperties();
        private readonly Dictionary<int, NetworkView> _viewsById = new Dictionary<int, NetworkView>();
        private readonly List<KeyValuePair<int, ViewBacklogEntry>> _pendingBacklog = new List<KeyValuePair<int, ViewBacklogEntry>>();

        // Locally-instantiated views carry negative placeholder ids until the
        // server's "spawn" echo arrives; that echo rebinds the object instead of
        // duplicating it.
        int _pendingLocalViewSeq = 1;
        readonly List<PendingLocalView> _pendingLocalViews = new List<PendingLocalView>();

        internal readonly struct PendingLocalView
        {
            public readonly int PendingViewId;
            public readonly string PrefabName;
            public PendingLocalView(int pendingViewId, string prefabName)
            {
                PendingViewId = pendingViewId;
                PrefabName = prefabName;
            }
        }

        // Room-list cache. Polled from <c>GET /rooms?roomName=…</c> on the same
        // host as the websocket endpoint (Colyseus's matchmake HTTP surface).
        private RoomInfo[] _roomListCache = Array.Empty<RoomInfo>();

        // Coalesces concurrent join calls into a single inflight join.
        readonly JoinSessionGate _joinGate = new JoinSessionGate();

        // Per-viewId rate-limit for the "stream miss" warning. Without this,
        // an unresolved viewId fires the warning on every incoming stream message.
        // One warn per 2s per viewId is enough to surface the fault.
        readonly Dictionary<int, double> _streamMissLastWarn = new Dictionary<int, double>();

        // Reused by DispatchNetworkMessage (SendMessage may add targets mid-dispatch,
        // which would mutate the HashSet during enumeration).
        readonly List<GameObject> _dispatchScratch = new List<GameObject>();

        public ColyseusProvider(string endpoint, NetworkPrefabRegistry prefabs, SOA.IntVar sendRateVar)
        {
            _endpoint = endpoint;
            _prefabs = prefabs;
            _sendRateVar = sendRateVar;
        }

        internal bool MatchesConfiguration(string endpoint, NetworkPrefabRegistry prefabs, SOA.IntVar sendRateVar)
        {
            // While connected, the configuration also has to resolve to the same room name as the
            // current game version.
            return string.Equals(_endpoint, endpoint, StringComparison.Ordinal) &&
                   _prefabs == prefabs &&
                   _sendRateVar == sendRateVar &&
                   (!_connected ||
                    string.Equals(_roomName, ColyseusBootstrap.ResolveRoomName(_gameVersion), StringComparison.Ordinal));
        }

        public void Dispose()
        {
            // Disconnect runs first and dispatches OnDisconnectedFromServer. Pending joins are
            // reaped from a copy, since AbandonPendingJoin removes from the set being iterated.
            Disconnect();
            // Reap any join connect task still in flight so its room is left.
            foreach (var pending in new List<Task<ColyseusRoom<NoState>>>(_pendingJoins))
                AbandonPendingJoin(pending);
            _room = null;
            _client = null;
            _roomListPolling = false;
            _roomListCache = Array.Empty<RoomInfo>();
            DestroyAllViews();
            _pendingLocalViews.Clear();
            _players.Clear();
            if (_coroutineHost != null)
            {
                _coroutineHost.StopAllCoroutines();
                UnityEngine.Object.Destroy(_coroutineHost.gameObject);
                _coroutineHost = null;
            }
        }

        // -------------------- Connection lifecycle --------------------

        public void Connect(string gameVersion)
        {
            // Repeated Connect calls are ignored until Disconnect clears both flags. A call with a
            // new version does not switch rooms.
            if (_connected || _connecting) return;
            _connecting = true;
            EnsureCoroutineHost();
            _coroutineHost.StartCoroutine(ConnectFlow(gameVersion));
        }

        public void Disconnect()
        {
            _joinGate.InvalidateSession();
            if (_room != null) _room.Leave(true);
            _connected = false;
            _connecting = false;
            // Dispatched even when no connection existed.
            DispatchNetworkMessage("OnDisconnectedFromServer");
        }

        public bool IsConnected => _connected;
        /// <summary>
        /// Readiness is the same as connected here. No separate readiness step is tracked.
        /// </summary>
        public bool IsConnectedAndReady => _connected;
        public ConnectionState ConnectionState => _connected ? ConnectionState.Connected :
                                                  _connecting ? ConnectionState.Connecting :
                                                  ConnectionState.Disconnected;
        public ClientState ConnectionStateDetailed => _connected ? ClientState.Joined : ClientState.PeerCreated;

        // -------------------- Rooms --------------------

        public void CreateRoom(string roomName, RoomOptions options, TypedLobby lobby)
            => JoinInternal(JoinMode.Create, roomName, options);

        public void JoinRoom(string roomName) => JoinInternal(JoinMode.JoinById, roomName, null);

        public void JoinRandomRoom() => JoinInternal(JoinMode.JoinOrCreate, null, null);

        public void JoinOrCreateRoom(string roomName, RoomOptions options, TypedLobby lobby)
            => JoinInternal(JoinMode.JoinOrCreate, roomName, options);

        public void LeaveRoom()
        {
            _joinGate.InvalidateSession();   // a pending same-client rejoin must not reuse this room
            if (_room != null) _room.Leave(true);
            _room = null;
            DestroyAllViews();
            // Unmatched placeholders are dropped so a spawn echo in a later room cannot rebind an
            // object from this one.
            _pendingLocalViews.Clear();
            _players.Clear();
            DispatchNetworkMessage("OnLeftRoom");
        }

        void DestroyAllViews()
        {
            // Mirror OnDespawn's per-view teardown so the GameObjects don't
            // outlive the room.
            foreach (var kvp in _viewsById)
            {
                var view = kvp.Value;
                if (view != null && view.gameObject != null)
                    UnityEngine.Object.Destroy(view.gameObject);
            }
            _viewsById.Clear();
        }

        public RoomInfo[] GetRoomList() => _roomListCache;

        public Room CurrentRoom => _room == null ? null : _currentRoom;
        public bool InRoom => _room != null;
        /// <summary>
        /// False until a welcome or roster names a master.
        /// </summary>
        public bool IsMasterClient => _masterActorId.HasValue && _masterActorId.Value == _localActorId;

        public NetworkPlayer LocalPlayer => _players.TryGetValue(_localActorId, out var p) ? p : null;
        public NetworkPlayer[] OtherPlayers
        {
            get
            {
                var list = new List<NetworkPlayer>(_players.Count);
                foreach (var kvp in _players)
                    if (kvp.Key != _localActorId) list.Add(kvp.Value);
                return list.ToArray();
            }
        }
        public NetworkPlayer[] Players
        {
            get
            {
                var arr = new NetworkPlayer[_players.Count];
                int i = 0;
                foreach (var kvp in _players) arr[i++] = kvp.Value;
                return arr;
            }
        }
        public NetworkPlayer GetPlayerById(int actorId)
            => _players.TryGetValue(actorId, out var p) ? p : null;

        public int SpawnedViewCount => _viewsById.Count;

        // -------------------- Spawning --------------------

        public GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group, object[] data)
        {
            GameObject go = null;
            // Prefer registry (flat, content-addressable) over Resources/ (path-
            // coupled). Falls back to Resources/.
            GameObject prefab = _prefabs != null ? _prefabs.Resolve(prefabName) : null;
            if (prefab == null)
                prefab = Resources.Load<GameObject>(prefabName);

            if (prefab != null)
            {
                go = UnityEngine.Object.Instantiate(prefab, position, rotation);
                var nv = go.GetComponent<NetworkView>();
                if (nv == null) nv = go.AddComponent<NetworkView>();
                // Placeholder ids count down from -1 (-1, -2, -3, …) for the provider's lifetime.
                // The server "spawn" echo later replaces the id in TryRebindLocalView.
                nv.ViewId = -_pendingLocalViewSeq++;
                nv.OwnerId = _localActorId;
                nv.InstantiationData = data;
                _viewsById[nv.ViewId] = nv;
                // Pending entries are matched by prefab name in insertion order. Two quick
                // instantiates of the same prefab therefore rebind to server spawns in the order
                // those spawns arrive.
                _pendingLocalViews.Add(new PendingLocalView(nv.ViewId, prefabName));

                var info = new NetworkMessageInfo(LocalPlayer, ServerTimestamp, nv);
                go.SendMessage("OnNetworkInstantiate", info, SendMessageOptions.DontRequireReceiver);
            }
            else
            {
                Debug.LogWarning($"{TAG} prefab '{prefabName}' missing from registry AND Resources; server-spawn only.");
            }

            // Sent even when no local prefab was found, so the server can still spawn the object
            // for everyone. In that case this method returns null.
            SendAsync("instantiate", new InstantiateOut
            {
                prefabName = prefabName,
                position = Vec3.From(position),
                rotation = Quat.From(rotation),
                data = data,
            });

            return go;
        }

        // -------------------- RPCs --------------------

        public void SendRpc(NetworkView view, string methodName, RpcTarget target, object[] parameters)
        {
            if (view == null) return;
            // Invoke locally for All / AllBuffered; the server excludes the sender
            // for those targets.
            if (target == RpcTarget.All || target == RpcTarget.AllBuffered)
                InvokeRpcLocal(view, methodName, parameters, _localActorId);
            SendAsync("rpc", new RpcOut
            {
                viewId = view.ViewId,
                methodName = methodName,
                target = TargetToWire(target),
                args = RpcArguments.ToWire(parameters),
            });
        }

        /// <summary>Colyseus-only: direct unicast to a specific actor by id.
        /// Not part of INetworkProvider.</summary>
        public void SendRpcToPlayer(NetworkView view, string methodName, NetworkPlayer target, object[] parameters)
        {
            if (view == null || target == null) return;
            SendAsync("rpc", new RpcOut
            {
                viewId = view.ViewId,
                methodName = methodName,
                target = "TargetActor",
                targetActorId = target.ActorId,
                args = RpcArguments.ToWire(parameters),
            });
        }

        /// <summary>Asks the server to transfer ownership of the view; the server
        /// answers with an "ownership" message.</summary>
        public void TransferOwnership(NetworkView view, int newOwnerId)
        {
            if (view == null) return;
            SendAsync("transferOwnership", new TransferOwnershipOut { viewId = view.ViewId, newOwnerActorId = newOwnerId });
        }

        // -------------------- Properties --------------------

        public void SetRoomProperties(NetworkProperties propsToSet)
        {
            SendAsync("setRoomProps", new SetRoomPropsOut { props = PropertiesToDictionary(propsToSet) });
        }

        public void SetPlayerProperties(int actorId, NetworkProperties propsToSet)
        {
            if (actorId == _localActorId && propsToSet != null)
                foreach (DictionaryEntry e in propsToSet) _unechoedLocalProps[e.Key] = e.Value;
            SendAsync("setPlayerProps", new SetPlayerPropsOut { actorId = actorId, props = PropertiesToDictionary(propsToSet) });
        }

        // -------------------- Events --------------------

        public void RaiseEvent(byte eventCode, object content, RaiseEventTarget target, bool cache)
        {
            SendAsync("raiseEvent", new RaiseEventOut
            {
                code = eventCode,
                content = content,
                target = target.ToString(),
                cache = cache,
            });
        }

        // -------------------- Time --------------------

        public int ServerTimestamp => Environment.TickCount;
        public double Time => UnityEngine.Time.unscaledTimeAsDouble;

        public int GetPing() => _lastPingMs;

        // -------------------- Internals: connect flow --------------------

        IEnumerator ConnectFlow(string gameVersion)
        {
            // Room name, namespace and version are fixed here for every later join and for the
            // room-list URL. A null version is stored as "".
            _roomName = ColyseusBootstrap.ResolveRoomName(gameVersion);
            _gameKey = RoomNamespace.ForGameVersion(gameVersion);
            _gameVersion = gameVersion ?? "";
            Log($"connecting to {_endpoint} (gameVersion={gameVersion}, room={_roomName}, game={_gameKey})");
            // No network round trip happens in this flow. The state flips to connected once the
            // client object exists, and the first server contact is a join or the room-list poll.
            _client = new ColyseusClient(_endpoint);
            _connecting = false;
            _connected = true;
            DispatchNetworkMessage("OnConnectedToServer");
            DispatchNetworkMessage("OnConnectedToMaster");

            EnsureCoroutineHost();
            // The flag keeps a second Connect from starting a parallel poll loop while the first
            // is still running.
            if (!_roomListPolling)
            {
                _roomListPolling = true;
                _coroutineHost.StartCoroutine(RoomListPollLoop());
            }
            yield break;
        }

        bool _roomListPolling = false;

        IEnumerator RoomListPollLoop()
        {
            // Colyseus's HTTP room listing lives at `GET /<endpoint>/rooms`,
            // scoped here by our roomName/gameVersion.
            string url = _endpoint.TrimEnd('/') + "/rooms?roomName=" + UnityWebRequest.EscapeURL(_roomName);
            // The URL is built once per loop, so a version change needs a new loop to take effect.
            // The trailing slash is trimmed so the path is not doubled.
            if (!string.IsNullOrEmpty(_gameVersion))
                url += "&gameVersion=" + UnityWebRequest.EscapeURL(_gameVersion);
            var wait = new WaitForSeconds(2f);
            // Polling stops after the current request and wait once _connected goes false.
            while (_connected)
            {
                using (var req = UnityWebRequest.Get(url))
                {
                    yield return req.SendWebRequest();
                    // Failed requests keep the previous cache and raise no update callback.
                    if (req.result == UnityWebRequest.Result.Success)
                        TryParseRoomList(req.downloadHandler.text);
                }
                yield return wait;
            }
            _roomListPolling = false;
        }

        void TryParseRoomList(string json)
        {
            try
            {
                var arr = JArray.Parse(json);
                var list = new List<RoomInfo>(arr.Count);
                foreach (var item in arr)
                {
                    int clients = (int?)item["clients"] ?? 0;
                    if (clients <= 0) continue;   // ignore empty rooms; nothing to join
                    // Name prefers "roomId", then "name", then "". MaxPlayers defaults to 16, and
                    // IsOpen is the inverse of "locked".
                    var info = new RoomInfo
                    {
                        Name = (string)(item["roomId"] ?? item["name"]) ?? "",
                        PlayerCount = clients,
                        MaxPlayers = (int?)item["maxClients"] ?? 16,
                        IsOpen = !((bool?)item["locked"] ?? false),
                        IsVisible = true,
                    };
                    if (item["metadata"] is JObject meta)
                        foreach (var prop in meta.Properties())
                        {
                            if (prop.Value == null || prop.Value.Type == JTokenType.Null) continue;
                            // Listed values take the types the same keys get by name, never the
                            // types stored by the room this client last stood in.
                            info.CustomProperties[prop.Name] = NormalizePropValue(prop.Name, prop.Value, listed: true);
                        }
                    list.Add(info);
                }
                // The cache array is replaced, not mutated, so arrays already handed out by
                // GetRoomList keep their old contents.
                _roomListCache = list.ToArray();
                DispatchNetworkMessage("OnReceivedRoomListUpdate");
            }
            catch (Exception ex)
            {
                // Any parse failure keeps the previous cache and skips OnReceivedRoomListUpdate.
                LogWarn($"room-list parse failed: {ex.Message}");
            }
        }

        void JoinInternal(JoinMode mode, string roomId, RoomOptions options)
        {
            // A duplicate join is dropped without any OnJoinRoomFailed callback.
            if (!_joinGate.TryBeginJoin())
            {
                LogWarn($"join already in flight — duplicate {mode} request ignored");
                return;
            }
            if (_room != null)
            {
                LogWarn("JoinInternal while still in a room — leaving the old room first");
                LeaveRoom();
            }
            if (_client == null)
            {
                LogWarn($"JoinOrCreate before Connect; auto-connecting");
                // StartCoroutine runs ConnectFlow up to its first yield, which is its end, so
                // _client exists before JoinFlow below starts. The auto-connect uses version "0".
                Connect("0");
            }
            EnsureCoroutineHost();
            _coroutineHost.StartCoroutine(JoinFlow(mode, roomId, options));
        }

        IEnumerator JoinFlow(JoinMode mode, string roomId, RoomOptions options)
        {
            Task<ColyseusRoom<NoState>> joinTask;
            int epochAtJoinStart = _joinGate.SessionEpoch;

            switch (mode)
            {
                case JoinMode.Create:
                    // A given room name is used as the room type to create, otherwise the
                    // version-resolved name.
                    joinTask = _client.Create<NoState>(roomId ?? _roomName, BuildJoinOptions(options));
                    break;
                case JoinMode.JoinById:
                    joinTask = _client.JoinById<NoState>(roomId, BuildJoinOptions(options));
                    break;
                default:
                    // The roomId argument is ignored here. Join-or-create always targets the
                    // version-resolved room.
                    joinTask = _client.JoinOrCreate<NoState>(_roomName, BuildJoinOptions(options));
                    break;
            }

            JoinWiring joinWiring = new JoinWiring();
            try
            {
                _pendingJoins.Add(joinTask);
                // The continuation runs on the captured synchronization context, which is Unity's
                // main thread when JoinFlow is started from a coroutine, and only for a successful
                // task, so t.Result cannot throw here. It wires the room's callbacks as soon as
                // the connect task finishes instead of waiting for the coroutine's next frame.
                joinTask.ContinueWith(t =>
                {
                    PrewireJoinedRoom(joinTask, t.Result, joinWiring);
                }, System.Threading.CancellationToken.None,
                   TaskContinuationOptions.OnlyOnRanToCompletion,
                   TaskScheduler.FromCurrentSynchronizationContext());

                // The timeout counts unscaledDeltaTime, so a paused game (timeScale 0) still times
                // out after 30 real seconds.
                float waited = 0f;
                while (!joinTask.IsCompleted && waited < JoinMatchmakeTimeoutSecs)
                {
                    waited += UnityEngine.Time.unscaledDeltaTime;
                    yield return null;
                }

                if (!joinTask.IsCompleted)
                {
                    LogWarn($"matchmake {mode} timed out after {JoinMatchmakeTimeoutSecs}s");
                    // Removing the task from _pendingJoins makes PrewireJoinedRoom skip it.
                    // PendingJoinCleanup then leaves the room if the task still completes.
                    AbandonPendingJoin(joinTask);
                    // Timeouts and failures both report code 0, so callers cannot tell them apart
                    // by code.
                    DispatchNetworkMessage("OnJoinRoomFailed", 0);
                    yield break;
                }

                // The connect task is no longer pending: drop it so Dispose
                // doesn't reap a completed task.
                _pendingJoins.Remove(joinTask);

                if (joinTask.Status != TaskStatus.RanToCompletion)
                {
                    LogWarn($"matchmake {mode} failed: {joinTask.Exception?.Message}");
                    DispatchNetworkMessage("OnJoinRoomFailed", 0);
                    yield break;
                }

                // Per-session co-routines exit when _room no longer matches.
                ColyseusRoom<NoState> joined = joinTask.Result;
                // Wire here only if the early continuation has not run yet. The null check keeps a
                // room from being wired twice.
                if (joinWiring.Inbox == null) joinWiring.Inbox = WireRoomCallbacks(joined);
                // A leave or disconnect during the join makes it stale: its room is left, not installed.
                if (!_joinGate.ShouldInstall(epochAtJoinStart)) { joined.Leave(true); yield break; }
                // Every wired handler checks _room == room before acting, so none of this room's
                // messages take effect until this assignment.
                _room = joined;
                _currentRoom.Name = joined.RoomId;

                // Both loops exit on their next pass once _room is no longer this room, whether
                // through a leave or a newer join.
                _coroutineHost.StartCoroutine(SerializeTickLoop(joined));
                _coroutineHost.StartCoroutine(PingLoop(joined));
                // Held messages (welcome first) now reach their handlers.
                joinWiring.Inbox.Open(ex => LogWarn($"room message handler threw: {ex.GetBaseException().Message}"));
            }
            finally
            {
                // Reached on every exit, success, stale, timeout and failure alike, so a finished
                // join never leaves the gate held.
                _joinGate.EndJoin();
            }
        }

        // Reap a pending join we no longer want: leave the created room once the
        // connect task completes.
        void AbandonPendingJoin(Task<ColyseusRoom<NoState>> joinTask)
        {
            // Only a task still tracked is reaped, so a second call for the same task, or a call
            // for one JoinFlow already removed, does nothing.
            if (!_pendingJoins.Remove(joinTask)) return;
            PendingJoinCleanup.Reap(joinTask, room => room.Leave(true));
        }

        // -------------------- Local-account identity -------------------
        // Optional nickname/login/chatBanned stamped onto every outgoing join.
        // With no provider registered the join options stay unchanged.
        static Func<(string nickname, string login, bool chatBanned)> _localIdentityProvider;

        /// <summary>Registers the local sign-in identity stamped onto future Colyseus join
        /// option dictionaries as <c>nickname</c>, <c>login</c>, and optionally
        /// <c>chatBanned</c>.</summary>
        public static void SetLocalIdentityProvider(Func<(string nickname, string login, bool chatBanned)> provider)
            => _localIdentityProvider = provider;

        Dictionary<string, object> BuildJoinOptions(RoomOptions options)
        {
            int maxPlayers = options?.MaxPlayers ?? 0;   // 0 → BuildJoinOptionsDict defaults to 16
            string nickname = null, login = null;
            bool chatBanned = false;
            if (_localIdentityProvider != null)
            {
                // An identity provider that throws is logged, and the join continues without
                // nickname, login or chatBanned.
                try
                {
                    var identity = _localIdentityProvider();
                    nickname = identity.nickname;
                    login = identity.login;
                    chatBanned = identity.chatBanned;
                }
                catch (Exception ex)
                {
                    LogWarn($"local identity provider threw: {ex.Message}");
                }
            }
            var d = BuildJoinOptionsDict(maxPlayers, nickname, login, chatBanned, _gameKey, _gameVersion);
            // The host's starting room properties travel with the request that creates the room.
            if (options?.CustomRoomProperties != null) d["roomProps"] = PropertiesToDictionary(options.CustomRoomProperties);
            return d;
        }

        // Pure shaping of the join options dictionary, factored out so it's
        // testable without a live Colyseus client. "nickname"/"login" are omitted
        // when empty and "chatBanned" only emitted when set.
        internal static Dictionary<string, object> BuildJoinOptionsDict(
            int maxPlayers, string nickname, string login, bool chatBanned,
            string game, string gameVersion)
        {
            // maxClients is always present. Zero or negative falls back to 16, so 0 gives 16 and 8
            // gives 8.
            var d = new Dictionary<string, object>
            {
                ["maxClients"] = maxPlayers > 0 ? maxPlayers : 16,
            };
            if (!string.IsNullOrEmpty(nickname)) d["nickname"] = nickname;
            if (!string.IsNullOrEmpty(login)) d["login"] = login;
            if (chatBanned) d["chatBanned"] = true;
            // Namespace + version are stamped whenever known so the server can
            // partition rows and rooms by app and version.
            if (!string.IsNullOrEmpty(game)) d["game"] = game;
            if (!string.IsNullOrEmpty(gameVersion)) d["gameVersion"] = gameVersion;
            return d;
        }

        // -------------------- Internals: room callbacks + dispatch --------------------

        RoomInbox WireRoomCallbacks(ColyseusRoom<NoState> room)
        {
            // Every handler goes through the inbox and only runs while this room is
            // still the current one.
            var inbox = new RoomInbox();
            void OnMessage(string messageType, Action<Dictionary<string, object>> handler)
            {
                // The _room check runs at delivery time, so messages from a room that was left or
                // replaced are dropped.
                Action<Dictionary<string, object>> forInstalledRoom = message =>
                {
                    if (_room == room) handler(message);
                };
                room.OnMessage<Dictionary<string, object>>(messageType, message => inbox.Deliver(forInstalledRoom, message));
            }
            OnMessage("welcome", OnWelcome);
            OnMessage("roster", OnRoster);
            OnMessage("roomState", OnRoomState);
            OnMessage("spawn", OnSpawn);
            OnMessage("despawn", OnDespawn);
            OnMessage("rpc", OnRpc);
            OnMessage("stream", OnStream);
            OnMessage("event", OnEvent);
            OnMessage("ownership", OnOwnership);
            OnMessage("masterSwitched", OnMasterSwitched);
            OnMessage("pong", OnPong);
            OnMessage("matchResult", OnMatchResult);
            room.OnLeave += (code) => inbox.Deliver(m =>
            {
                // A stale room (left by the client, or replaced by a new join before this leave
                // callback dispatched) must not null the current _room or rebroadcast.
                if (_room != room) { Log($"room.OnLeave code={code} for a stale room — ignored"); return; }
                // Views and pending placeholders are torn down, but _players is kept here, unlike
                // in LeaveRoom.
                Log($"room.OnLeave code={code}");
                _room = null;
                DestroyAllViews();
                _pendingLocalViews.Clear();
                DispatchNetworkMessage("OnLeftRoom");
                DispatchNetworkMessage("OnDisconnectedFromServer");
            }, null);
            // Errors are only logged. Connection state is left to OnLeave.
            room.OnError += (code, msg) => LogWarn($"room.OnError code={code} msg={msg}");
            return inbox;
        }

        // -------------------- Message handlers --------------------

        void OnWelcome(Dictionary<string, object> dict)
        {
            // Missing welcome fields take their C# defaults, such as 0 for actorNumber.
            var w = JObject.FromObject(dict).ToObject<WelcomeIn>();

            // Set before UpdateRoster, which compares every entry against _localActorId to mark
            // the local player.
            _localActorId = w.actorNumber;
            _unechoedLocalProps.Clear();   // nothing sent in an earlier room is awaited here
            _masterActorId = w.master;
            // The initial roster raises no OnPlayerConnected or OnPlayerDisconnected and despawns
            // nothing.
            UpdateRoster(w.roster, w.master, suppressCallbacks: true);
            // Applied for the master too: the welcome carries the room's starting properties,
            // which the master holds nowhere else.
            ApplyRoomProps(w.roomProps, welcome: true);
            // A missing maxPlayers field deserializes to 0 and is stored as 0.
            _currentRoom.MaxPlayers = w.maxPlayers;

            // Replay the room's cached events for a late joiner.
            if (w.cachedEvents != null)
                foreach (var cached in w.cachedEvents)
                    DispatchEvent((byte)cached.code, cached.content, cached.senderActorId);

            // Spawn the views that already exist in the room.
            if (w.viewBacklog != null)
                foreach (var entry in w.viewBacklog)
                    SpawnViewFromBacklog(entry);

            // Cached events are replayed before backlog views spawn, so event handlers run while
            // those views do not exist yet. OnJoinedRoom fires only after both replays.
            Log($"welcome actor={_localActorId} master={_masterActorId} roster={w.roster?.Length ?? 0}");
            DispatchNetworkMessage("OnJoinedRoom");
        }

        void OnRoster(Dictionary<string, object> dict)
        {
            var r = JObject.FromObject(dict).ToObject<RosterIn>();
            // Capture BEFORE UpdateRoster overwrites it — the OnMasterClientSwitched dispatch
            // below needs the pre-update value to detect host handoffs.
            int? previousMaster = _masterActorId;
            UpdateRoster(r.players, r.master);
            // A null master never dispatches. A change from null to a value does. The argument is
            // the new master, as in OnMasterSwitched.
            if (r.master.HasValue && r.master.Value != previousMaster)
            {
                // OnPlayerConnected / OnPlayerDisconnected are dispatched inline by
                // UpdateRoster above (it owns the dictionary diff). The dispatch below
                // covers the master handoff.
                DispatchNetworkMessage("OnMasterClientSwitched", GetPlayerById(r.master.Value));
            }
        }

        void OnRoomState(Dictionary<string, object> dict)
        {
            var r = JObject.FromObject(dict).ToObject<RoomStateIn>();
            ApplyRoomProps(r.props);
            DispatchNetworkMessage("OnRoomPropertiesChanged", _currentRoom.CustomProperties);
        }

        void OnSpawn(Dictionary<string, object> dict)
        {
            var s = JObject.FromObject(dict).ToObject<SpawnIn>();
            SpawnView(s.viewId, s.ownerActorId, s.prefabName, s.position.ToUnity(), s.rotation.ToUnity(), s.data);
        }

        void OnDespawn(Dictionary<string, object> dict)
        {
            var d = JObject.FromObject(dict).ToObject<DespawnIn>();
            if (_viewsById.TryGetValue(d.viewId, out var v) && v != null)
            {
                UnityEngine.Object.Destroy(v.gameObject);
                _viewsById.Remove(d.viewId);
            }
        }

        void OnRpc(Dictionary<string, object> dict)
        {
            var r = JObject.FromObject(dict).ToObject<RpcIn>();
            // RPCs for unknown or destroyed views are dropped, not queued.
            if (!_viewsById.TryGetValue(r.viewId, out var v) || v == null)
            {
                LogWarn($"rpc miss viewId={r.viewId} method={r.methodName} (likely race; dropping)");
                return;
            }
            InvokeRpcLocal(v, r.methodName, r.args, r.senderActorId);
        }

        void OnStream(Dictionary<string, object> dict)
        {
            var s = JObject.FromObject(dict).ToObject<StreamIn>();
            if (!_viewsById.TryGetValue(s.viewId, out var v) || v == null)
            {
                WarnStreamMiss(s.viewId);
                return;
            }
            var values = StreamSerializer.Decode(s.payload);
            // Read mode: components consume the decoded values in the order the owner wrote them.
            var stream = new NetworkStream(false, values);
            var info = new NetworkMessageInfo(GetPlayerById(s.senderActorId), ServerTimestamp, v);

            // Call OnNetworkSerialize directly on each observed component; it takes
            // two parameters (stream + info), which SendMessage cannot pass.
            var components = v.ObservedComponents;
            if (components == null) return;
            foreach (var c in components)
            {
                if (c == null) continue;
                var method = c.GetType().GetMethod(
                    "OnNetworkSerialize",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (method == null) continue;
                // The method is looked up by reflection per component on every stream message. One
                // component that throws does not stop the others.
                try { method.Invoke(c, new object[] { stream, info }); }
                catch (Exception ex) { LogWarn($"OnNetworkSerialize throw {c.GetType().Name}: {ex.Message}"); }
            }
        }

        void OnEvent(Dictionary<string, object> dict)
        {
            var e = JObject.FromObject(dict).ToObject<EventIn>();
            DispatchEvent((byte)e.code, e.content, e.senderActorId);
        }

        void OnOwnership(Dictionary<string, object> dict)
        {
            var o = JObject.FromObject(dict).ToObject<OwnershipIn>();
            if (_viewsById.TryGetValue(o.viewId, out var v) && v != null)
            {
                // Ownership changes locally only when the server's "ownership" message arrives,
                // never when the request is sent.
                v.OwnerId = o.newOwnerActorId;
                DispatchNetworkMessage("OnOwnershipTransfered", v);
            }
        }

        void OnMasterSwitched(Dictionary<string, object> dict)
        {
            var m = JObject.FromObject(dict).ToObject<MasterSwitchedIn>();
            // The master is replaced even if that actor is not in the roster, in which case the
            // callback receives null.
            _masterActorId = m.newMasterActorId;
            DispatchNetworkMessage("OnMasterClientSwitched", GetPlayerById(m.newMasterActorId));
        }

        /// <summary>
        /// One send timestamp is kept and overwritten every 2 s. A pong that takes longer than that
        /// is measured against the newer ping. Example: sent at 10.000 s and answered at 10.085 s
        /// gives 85 ms.
        /// </summary>
        void OnPong(Dictionary<string, object> dict)
            => _lastPingMs = (int)((UnityEngine.Time.unscaledTimeAsDouble - _lastPingSentAt) * 1000.0);

        void OnMatchResult(Dictionary<string, object> dict)
        {
            // Forward to the app with the raw payload.
            DispatchNetworkMessage("OnMatchResultColyseus", dict);
        }

        // -------------------- View spawning --------------------

        void SpawnView(int viewId, int ownerActorId, string prefabName, Vector3 pos, Quaternion rot, object data)
        {
            if (_viewsById.ContainsKey(viewId)) return;   // already spawned; skip

            // Our own prefab in flight: rebind the object we instantiated locally
            // rather than spawning a twin.
            if (ownerActorId == _localActorId && TryRebindLocalView(viewId, prefabName)) return;

            // Deny only a confirmed live duplicate of a remote spawn (see ViewDedup).
            if (ViewDedup.IsDuplicateRemoteSpawn(EnumerateViewInfos(), viewId, ownerActorId))
            {
                LogWarn($"spawn skipped: actor {ownerActorId} already owns a live view (incoming viewId={viewId} is a duplicate)");
                return;
            }

            // Remote spawns resolve only through the registry. Unlike Instantiate, there is no
            // Resources fallback.
            GameObject prefab = _prefabs != null ? _prefabs.Resolve(prefabName) : null;
            if (prefab == null)
            {
                LogWarn($"spawn skipped: no prefab '{prefabName}' in registry (viewId={viewId})");
                return;
            }

            var go = UnityEngine.Object.Instantiate(prefab, pos, rot);
            var nv = go.GetComponent<NetworkView>();
            if (nv == null) nv = go.AddComponent<NetworkView>();
            nv.ViewId = viewId;
            nv.OwnerId = ownerActorId;
            // A single non-array payload is wrapped. Example: data 7 becomes [7], and null stays
            // null.
            nv.InstantiationData = data as object[] ?? (data == null ? null : new[] { data });
            _viewsById[viewId] = nv;
            // Server-spawned objects are added as callback targets. In this file, locally
            // instantiated ones are not.
            NetworkSession.CallbackTargets?.Add(go);

            var info = new NetworkMessageInfo(GetPlayerById(ownerActorId), ServerTimestamp, nv);
            go.SendMessage("OnNetworkInstantiate", info, SendMessageOptions.DontRequireReceiver);
        }

        IEnumerable<ViewDedup.ViewInfo> EnumerateViewInfos()
        {
            foreach (var kvp in _viewsById)
            {
                var view = kvp.Value;
                if (view != null)
                    yield return new ViewDedup.ViewInfo(kvp.Key, view.OwnerId);
            }
        }

        // Destroys every view owned by a departed actor.
        void DespawnViewsOwnedByActor(int actorId)
        {
            foreach (var viewId in ViewDedup.ViewIdsOwnedByActor(EnumerateViewInfos(), actorId))
            {
                if (_viewsById.TryGetValue(viewId, out var v) && v != null)
                    UnityEngine.Object.Destroy(v.gameObject);
                _viewsById.Remove(viewId);
            }
        }

        // Picks the oldest pending local view with the given prefab name, or -1.
        internal static int SelectPendingLocalViewIndex(IReadOnlyList<PendingLocalView> pending, string prefabName)
        {
            if (pending == null) return -1;
            // Oldest match wins. Example: pending [(-1,"Car"), (-2,"Box"), (-3,"Car")] and a "Car"
            // spawn gives index 0, so view -1 takes the real id.
            for (int i = 0; i < pending.Count; i++)
                if (pending[i].PrefabName == prefabName) return i;
            return -1;
        }

        bool TryRebindLocalView(int realViewId, string prefabName)
        {
            int index = SelectPendingLocalViewIndex(_pendingLocalViews, prefabName);
            if (index < 0) return false;

            var pending = _pendingLocalViews[index];
            // The entry is consumed even when its object is gone. A destroyed placeholder is never
            // matched again.
            _pendingLocalViews.RemoveAt(index);

            if (!_viewsById.TryGetValue(pending.PendingViewId, out var view) || view == null)
            {
                _viewsById.Remove(pending.PendingViewId);
                return false;   // object already destroyed locally; let the spawn path construct a clone
            }

            _viewsById.Remove(pending.PendingViewId);
            // The id change is followed by re-keying the dictionary under the real id, so later
            // rpc, stream and despawn messages for that id find this object.
            view.ViewId = realViewId;
            _viewsById[realViewId] = view;
            // Components that cached the negative placeholder id get the real one through this
            // message.
            view.gameObject.SendMessage("OnNetworkViewIdRebound", realViewId, SendMessageOptions.DontRequireReceiver);
            return true;
        }

        void SpawnViewFromBacklog(ViewBacklogEntry entry)
            => SpawnView(entry.viewId, entry.ownerActorId, entry.prefabName,
                entry.position.ToUnity(), entry.rotation.ToUnity(), entry.data);

        void WarnStreamMiss(int viewId)
        {
            double now = UnityEngine.Time.unscaledTimeAsDouble;
            if (_streamMissLastWarn.TryGetValue(viewId, out var last) && (now - last) < 2.0)
                return;   // suppressed; we already warned in the last 2s
            _streamMissLastWarn[viewId] = now;
            LogWarn($"stream miss viewId={viewId} — not in _viewsById; remote object won't move. " +
                    $"known ids=[{string.Join(",", _viewsById.Keys)}]");
        }

        // -------------------- Send-tick helpers --------------------

        IEnumerator SerializeTickLoop(ColyseusRoom<NoState> boundRoom)
        {
            while (_room == boundRoom)
            {
                // Rate is re-read each tick, so a change to the variable applies from the next
                // period. A missing or non-positive value falls back to 10 Hz. Example: 20 Hz
                // gives a 0.05 s period.
                int hz = (_sendRateVar != null && _sendRateVar.Value > 0) ? _sendRateVar.Value : 10;
                float period = 1f / hz;
                if (_room != null)
                {
                    foreach (var kvp in _viewsById)
                    {
                        var v = kvp.Value;
                        // Only views owned by the local actor are written. Every other view is
                        // driven by incoming "stream" messages.
                        if (v == null || v.OwnerId != _localActorId) continue;
                        if (v.ObservedComponents == null || v.ObservedComponents.Length == 0) continue;
                        var stream = new NetworkStream(true, null);
                        var info = new NetworkMessageInfo(LocalPlayer, ServerTimestamp, v);
                        foreach (var c in v.ObservedComponents)
                        {
                            if (c == null) continue;
                            var method = c.GetType().GetMethod(
                                "OnNetworkSerialize",
                                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                            if (method == null) continue;
                            try { method.Invoke(c, new object[] { stream, info }); }
                            catch (Exception ex) { LogWarn($"OnNetworkSerialize write throw {c.GetType().Name}: {ex.Message}"); }
                        }
                        var values = stream.ToArray();
                        // Components that write nothing produce no message for that view this
                        // tick.
                        if (values != null && values.Length > 0)
                        {
                            SendAsync("stream", new StreamOut { viewId = v.ViewId, payload = StreamSerializer.Encode(values) });
                        }
                    }
                }
                // A fresh WaitForSeconds is built each pass because the period can change between
                // ticks.
                yield return new WaitForSeconds(period);
            }
        }

        double _lastPingSentAt = 0.0;
        int _lastPingMs = 0;

        IEnumerator PingLoop(ColyseusRoom<NoState> boundRoom)
        {
            var wait = new WaitForSeconds(2f);
            while (_room == boundRoom)
            {
                _lastPingSentAt = UnityEngine.Time.unscaledTimeAsDouble;
                // The first ping goes out immediately. Until a pong arrives, GetPing returns 0.
                SendAsync("ping", new { });
                yield return wait;
            }
        }

        // -------------------- Local helpers --------------------

        void UpdateRoster(RosterEntry[] roster, int? master, bool suppressCallbacks = false)
        {
            // Capture the pre-update keys so the diff below can compute joiners/leavers
            // even though _players was just cleared and rebuilt.
            var previous = new Dictionary<int, NetworkPlayer>(_players);
            // The previous roster is copied first. Rebuilding from scratch means players absent
            // from the new list disappear, and every NetworkPlayer instance is new.
            _players.Clear();
            if (roster != null)
            {
                foreach (var entry in roster)
                {
                    // IsLocal is decided against _localActorId at rebuild time, so a roster that
                    // arrives before the welcome marks no one as local.
                    var np = new NetworkPlayer(entry.actorId, entry.nickname ?? "", entry.actorId == _localActorId);
                    np.IsMasterClient = master.HasValue && entry.actorId == master.Value;
                    if (entry.props != null)
                        foreach (var kvp in entry.props) np.CustomProperties[kvp.Key] = kvp.Value;
                    if (np.IsLocal)
                        foreach (var key in new ArrayList(_unechoedLocalProps.Keys))
                            if (Equals(np.CustomProperties[key], _unechoedLocalProps[key])) _unechoedLocalProps.Remove(key);
                            else np.CustomProperties[key] = _unechoedLocalProps[key];
                    _players[entry.actorId] = np;
                }
            }
            _masterActorId = master;
            _currentRoom.PlayerCount = _players.Count;

            // Even when callbacks are suppressed, _players, master and PlayerCount are already
            // updated.
            if (suppressCallbacks) return;

            // Diff against the new roster: anyone gone gets despawned
            // (their owned views die with them); anyone new gets a joined event.
            DiffRoster(previous.Keys, _players.Keys, out var added, out var removed);
            foreach (var actorId in removed)
            {
                if (actorId == _localActorId) continue;
                // The departure callback fires before that actor's views are destroyed, so
                // handlers can still reach them.
                var gone = previous.TryGetValue(actorId, out var p) ? p : new NetworkPlayer(actorId, "", false);
                DispatchNetworkMessage("OnPlayerDisconnected", gone);
                DespawnViewsOwnedByActor(actorId);
            }
            foreach (var actorId in added)
            {
                if (actorId == _localActorId) continue;   // local actor's own arrival isn't a "peer connected"
                DispatchNetworkMessage("OnPlayerConnected", _players[actorId]);
            }
        }

        // Pure roster diff, factored out for headless tests.
        public static void DiffRoster(IEnumerable<int> previous, IEnumerable<int> current, out List<int> added, out List<int> removed)
        {
            // A null sequence counts as empty, and duplicates within a sequence collapse.
            var prev = previous == null ? new HashSet<int>() : new HashSet<int>(previous);
            var cur = current == null ? new HashSet<int>() : new HashSet<int>(current);
            added = new List<int>();
            foreach (var actorId in cur) if (!prev.Contains(actorId)) added.Add(actorId);
            removed = new List<int>();
            foreach (var actorId in prev) if (!cur.Contains(actorId)) removed.Add(actorId);
        }

        void ApplyRoomProps(Dictionary<string, object> props, bool welcome = false)
        {
            // A null props object (field absent) leaves the room properties untouched.
            if (props == null) return;
            // Past the welcome, applied only when this client is not master: the master writes
            // the room's properties, and the echo of an earlier write must not undo a later one.
            if (IsMasterClient && !welcome) return;
            // Normalize each incoming prop back to the C# primitive the current key
            // already holds (or a type derived from the key name) so downstream
            // `is int` / `int.TryParse` / etc. stay stable across hops.
            foreach (var kvp in props)
                _currentRoom.CustomProperties[kvp.Key] = NormalizePropValue(kvp.Key, kvp.Value);
        }

        object NormalizePropValue(string key, object incoming, bool listed = false)
        {
            if (incoming == null) return null;
            if (incoming is JToken token)
            {
                // Json.Net nulls and empty JValues both normalize to a C# null.
                if (token.Type == JTokenType.Null) return null;
                // Nested objects and arrays pass through as tokens.
                incoming = token is JValue value ? value.Value : token;
                if (incoming == null) return null;
            }
            // Use whatever's already stored for `key` as authoritative; only if the
            // key is unknown fall back to inferring from its name.
            if (!listed && _currentRoom.CustomProperties.ContainsKey(key))
            {
                var prev = _currentRoom.CustomProperties[key];
                // Convert rounds to nearest, with ties to even, so 2.6 becomes 3 and 2.5 becomes
                // 2. A numeric string such as "5" also parses to 5.
                if (prev is int) return Convert.ToInt32(incoming);
                if (prev is float) return Convert.ToSingle(incoming);
                if (prev is double) return Convert.ToDouble(incoming);
                // A bool key only keeps a bool value. Anything else falls through to the
                // name-based and numeric rules below.
                if (prev is bool && incoming is bool) return incoming;
            }
            // These keys always come out as double, whatever numeric width the wire used. Example:
            // 30 becomes 30.0.
            if (key == "curTimeLeft" || key == "countdownToRace" ||
                key == "startTimeRaceCountdown" || key == "timeOfDay" || key == "startTime")
            {
                if (incoming is IConvertible) return Convert.ToDouble(incoming);   // handles int / long / short AND float
                return incoming;
            }
            // Width-normalize any numeric to C# int; non-numeric payloads pass through.
            switch (incoming)
            {
                // Numeric payloads are truncated toward zero, not rounded. Example: 2.9 becomes 2,
                // and -2.9 becomes -2.
                case int i: return i;
                // The unchecked cast wraps values outside int range. Example: 4294967296L becomes
                // 0.
                case long l: return (int)l;
                case short s: return (int)s;
                case ushort us: return (int)us;
                case byte b: return (int)b;
                case sbyte sb: return (int)sb;
                case uint ui: return (int)ui;
                case ulong ul: return (int)ul;
                case bool bo: return bo;   // preserve bools
                case float f: return (int)f;
                case double d: return (int)d;
                default: return incoming;        // strings / tables / etc. pass through
            }
        }

        void DispatchEvent(byte code, object content, int senderActorId)
        {
            // SendMessage carries a single argument, so code, sender and content (the target actor
            // of a team kick) are packed into one array in that order.
            DispatchNetworkMessage("OnEvent", new object[] { code, senderActorId, content });
        }

        void InvokeRpcLocal(NetworkView view, string methodName, object[] args, int senderActorId)
        {
            if (view == null) return;
            var info = new NetworkMessageInfo(GetPlayerById(senderActorId), ServerTimestamp, view);
            // GetComponentsInChildren on the view GameObject covers scripts on the
            // same prefab as the NetworkView and anywhere in its transform tree.
            var components = view.GetComponentsInChildren<MonoBehaviour>(includeInactive: true);
            // A null args array is treated as zero wire arguments.
            int argc = args != null ? args.Length : 0;
            bool invoked = false;

            // Resolve the matching [NetworkRpc] overload per component, align the
            // wire args to its parameters and invoke it.
            foreach (var c in components)
            {
                // Every component on the view's tree that has a matching method is invoked, not
                // just the first.
                if (c == null) continue;
                var method = SelectRpcOverload(c.GetType(), methodName, argc);
                if (method == null) continue;
                var invokeArgs = AlignArgs(method.GetParameters(), args, info);
                // Invoke wraps handler exceptions in TargetInvocationException. GetBaseException
                // logs the handler's own message, and one failing component does not stop the
                // rest.
                try { method.Invoke(c, invokeArgs); invoked = true; }
                catch (Exception ex) { LogWarn($"RPC throw {c.GetType().Name}.{methodName}: {ex.GetBaseException().Message}"); }
            }
            if (!invoked) LogWarn($"RPC '{methodName}' on view={view.ViewId}: no [NetworkRpc] method matched");
        }

        // -------------------- RPC method selection --------------------
        // Resolution order per type: first method whose parameter count (excluding a
        // trailing NetworkMessageInfo) equals `argCount` → fewest params that still
        // cover `argCount` → the one with the most params.
        public static MethodInfo SelectRpcOverload(Type type, string methodName, int argCount)
        {
            // Example: with Foo(int) and Foo(int, string, NetworkMessageInfo), argCount 1 picks
            // Foo(int) and argCount 2 picks the second, since its info parameter is not counted.
            // With only Foo(int) and Foo(int, string), argCount 3 falls back to Foo(int, string).
            if (type == null) return null;
            MethodInfo exact = null, covering = null, largest = null;
            int coverParams = int.MaxValue;
            int largestParams = -1;

            foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (m.Name != methodName) continue;
                if (!IsNetworkRpc(m)) continue;
                var parms = m.GetParameters();
                int wire = parms.Length > 0 && parms[parms.Length - 1].ParameterType == typeof(NetworkMessageInfo)
                    ? parms.Length - 1
                    : parms.Length;   // methods without an info param keep the full count.
                // Among several exact matches the first one returned by GetMethods wins, and
                // GetMethods does not guarantee an order.
                if (wire == argCount && exact == null) exact = m;
                if (wire >= argCount && wire < coverParams) { coverParams = wire; covering = m; }
                if (wire > largestParams) { largestParams = wire; largest = m; }
            }
            return exact ?? covering ?? largest;
        }

        /// <summary>
        /// The inherit flag also finds the attribute on overridden methods whose base declaration
        /// carries it.
        /// </summary>
        static bool IsNetworkRpc(MethodInfo method) => method.IsDefined(typeof(NetworkRpc), true);

        // -------------------- Arg alignment --------------------
        // Missing trailing wire args are filled with null (coerced to the
        // parameter type's default); a trailing NetworkMessageInfo param receives
        // the message info; every other param is coerced from the boxed wire arg.
        static object[] AlignArgs(ParameterInfo[] parms, object[] args, NetworkMessageInfo info)
        {
            var src = args ?? Array.Empty<object>();
            bool trailingInfo = parms.Length > 0 && parms[parms.Length - 1].ParameterType == typeof(NetworkMessageInfo);
            int userParams = trailingInfo ? parms.Length - 1 : parms.Length;
            var invoke = new object[parms.Length];

            for (int i = 0; i < userParams; i++)
            {
                // Wire args missing for trailing parameters arrive as null. CoerceArg turns that
                // into default(T), such as 0 or false.
                object srcArg = i < src.Length ? src[i] : null;
                invoke[i] = CoerceArg(srcArg, parms[i].ParameterType);
            }
            if (trailingInfo)
                invoke[parms.Length - 1] = info;
            return invoke;
        }

        // Json.Net may hand back JToken args; convert them to the parameter type,
        // else fall back to Convert.ChangeType, else pass the value through.
        static object CoerceArg(object src, Type targetType)
        {
            if (src == null)
                return targetType.IsValueType ? Activator.CreateInstance(targetType) : null;
            if (targetType.IsInstanceOfType(src)) return src;
            if (src is JToken jt)
            {
                // Players are rebuilt from their wire form rather than deserialized generically.
                if (targetType == typeof(NetworkPlayer)) return RpcArguments.PlayerFromWire(jt);
                try { return jt.ToObject(targetType); } catch { /* fall through */ }
            }
            // If conversion fails the raw value is passed through, and the resulting Invoke
            // failure is logged by InvokeRpcLocal.
            if (targetType.IsEnum && src is long number) return Enum.ToObject(targetType, number); // an enum travels as its number
            try { return Convert.ChangeType(src, targetType); }
            catch { return src; }
        }

        /// <summary>
        /// The buffered targets map to their unbuffered names, so no buffering is requested through
        /// the target string. Unknown targets go out as "All".
        /// </summary>
        string TargetToWire(RpcTarget t) => t switch
        {
            RpcTarget.All => "All",
            RpcTarget.Others => "Others",
            RpcTarget.MasterClient => "MasterClient",
            RpcTarget.AllBuffered => "All",
            RpcTarget.OthersBuffered => "Others",
            RpcTarget.AllViaServer => "AllViaServer",
            RpcTarget.AllBufferedViaServer => "AllViaServer",
            RpcTarget.ViewId => "MasterClient",
            _ => "All",
        };

        static Dictionary<string, object> PropertiesToDictionary(NetworkProperties properties)
        {
            var d = new Dictionary<string, object>();
            if (properties == null) return d;
            // Keys are stringified, so a non-string key such as 5 is sent as "5".
            foreach (DictionaryEntry kvp in properties) d[kvp.Key.ToString()] = kvp.Value;
            return d;
        }

        Task SendAsync(string type, object payload)
        {
            // With no room, outgoing messages are dropped without a log, including RPCs, property
            // changes and pings.
            if (_room == null) return Task.CompletedTask;
            // Only synchronous throws are caught here. The returned task can still fault later,
            // and every caller in this file discards it.
            try { return _room.Send(type, payload); }
            catch (Exception ex)
            {
                LogWarn($"send '{type}' threw: {ex.Message}");
                return Task.CompletedTask;
            }
        }

        void DispatchNetworkMessage(string method, object arg = null)
        {
            var targets = NetworkSession.CallbackTargets;
            if (targets == null) return;
            // Snapshot the HashSet first — SendMessage triggers arbitrary user code
            // on each target, and some targets self-add from Awake.
            // Enumerating the live set mid-iteration would throw
            // "Collection was modified".
            _dispatchScratch.Clear();
            _dispatchScratch.AddRange(targets);
            foreach (var go in _dispatchScratch)
            {
                if (go == null) continue;
                // A null argument selects the overload without a parameter, so receivers with no
                // parameter still match.
                if (arg == null) go.SendMessage(method, SendMessageOptions.DontRequireReceiver);
                else go.SendMessage(method, arg, SendMessageOptions.DontRequireReceiver);
            }
        }

        // Tiny MonoBehaviour on a DontDestroyOnLoad GameObject that hosts our coroutines.
        void EnsureCoroutineHost()
        {
            // One host per provider. It survives scene loads and is destroyed only in Dispose.
            if (_coroutineHost != null) return;
            var go = new GameObject(TAG);
            UnityEngine.Object.DontDestroyOnLoad(go);
            var host = go.AddComponent<ColyseusProviderHost>();
            host.Provider = this;
            _coroutineHost = host;
        }

        MonoBehaviour _coroutineHost;

        static void Log(string m) => Debug.Log($"{TAG} {m}");
        static void LogWarn(string m) => Debug.LogWarning($"{TAG} {m}");

        /// <summary>Holds the inbox once a joined room's callbacks are wired.</summary>
        sealed class JoinWiring
        {
            public RoomInbox Inbox;
        }

        /// <summary>
        /// Wires the joined room's callbacks as soon as the connect task completes,
        /// unless they are already wired or the join was abandoned.
        /// </summary>
        void PrewireJoinedRoom(Task<ColyseusRoom<NoState>> joinTask, ColyseusRoom<NoState> room, JoinWiring wiring)
        {
            // A non-null inbox means JoinFlow already wired this room. A task missing from
            // _pendingJoins was abandoned or already handled, so its room must not receive
            // handlers.
            if (wiring.Inbox != null || !_pendingJoins.Contains(joinTask)) return;
            wiring.Inbox = WireRoomCallbacks(room);
        }

        enum JoinMode { Create, JoinById, JoinOrCreate }
    }
}
