/*
 * Keeps a string-keyed table of QA cheats and dispatches them through Invoke, which turns any
 * exception into a failure object instead of letting it escape. Bootstrap builds the table either
 * at the AfterAssembliesLoaded runtime hook or lazily on the first Invoke or KnownCheats call.
 * Most handlers reach game code by reflection: they resolve a type by full or simple name, read
 * its public static s field to get the live instance, then call methods or read fields on it. They
 * return anonymous objects carrying a success flag and, on failure, a reason string. Resolved
 * types, fields and methods are cached in static fields that Bootstrap resets, and the getters
 * retry resolution while a type is still missing. Some handlers only read state (roster, vehicle,
 * results, projectile, chat, scene tanks), while others change it (bots, rooms, teams, chat,
 * quitting).
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Zalritor.MapContent;
using Zalritor.Net;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Zalritor.QA
{
    /// <summary>
    /// Public cheat seam for the QA harness. Each cheat is registered under an id
    /// and dispatched through <see cref="Invoke"/>; most forward by reflection to
    /// the game's existing dev-cheat methods or read game state for diagnostics.
    /// Registration happens at RuntimeInitializeOnLoad, or lazily on first use.
    /// </summary>
    public static class CheatRegistry
    {
        /// <summary>
        /// Handlers take no arguments and return an object describing the outcome. The handlers
        /// registered here return anonymous objects with a success flag, or the forwarded method's
        /// own return value.
        /// </summary>
        public delegate object CheatHandler();

        /// <summary>
        /// Set once Bootstrap has filled the table, by RuntimeBootstrap or EnsureBootstrapped.
        /// ClearForTests resets it, so the next lookup rebuilds the table.
        /// </summary>
        private static bool _bootstrapped;

        public static void Register(string cheatId, CheatHandler handler)
        {
            // Empty ids and null handlers are ignored without notice. A repeated id replaces the
            // earlier handler because the indexer overwrites. Bootstrap starts by clearing the
            // table, so a handler registered before bootstrap has run, for example right after
            // ClearForTests, is dropped when the next Invoke or KnownCheats triggers it.
            if (string.IsNullOrEmpty(cheatId) || handler == null) { return; }
            handlers[cheatId] = handler;
        }

        private static void EnsureBootstrapped()
        {
            // The flag is set only after Bootstrap returns. If Bootstrap throws, the flag stays
            // false and the next call tries again.
            if (_bootstrapped) { return; }
            Bootstrap();
            _bootstrapped = true;
        }

        public static object Invoke(string cheatId)
        {
            // An empty id and an unknown id both yield null rather than a failure object, so a
            // null result means there is no such cheat.
            if (string.IsNullOrEmpty(cheatId)) { return null; }
            // Bootstrapping before the lookup lets the first call succeed even when the
            // RuntimeInitializeOnLoad hook has not run, for example after ClearForTests.
            EnsureBootstrapped();
            CheatHandler handler;
            if (!handlers.TryGetValue(cheatId, out handler)) { return null; }
            try
            {
                // The handler's result is returned unchanged, including null from a forwarded void
                // method.
                return handler();
            }
            catch (Exception e)
            {
                Exception root = e;
                // MethodInfo.Invoke rethrows the target's exception wrapped in
                // TargetInvocationException, possibly several layers deep when reflective calls
                // nest. Walking down InnerException reports the exception that was actually
                // thrown. Example: a NullReferenceException inside a forwarded editor method
                // arrives wrapped and is reported as "NullReferenceException".
                while (root is TargetInvocationException && root.InnerException != null)
                {
                    root = root.InnerException;
                }
                // The failure object names the cheat id, so callers can tell which cheat threw,
                // and carries the unwrapped exception's type name, message and stack trace.
                return new
                {
                    success = false,
                    name = cheatId,
                    reason = "cheat-threw",
                    exception = root.GetType().Name,
                    message = root.Message,
                    stack = root.StackTrace
                };
            }
        }

        /// <summary>Names the registry can currently dispatch (tests + diagnostics).</summary>
        public static IReadOnlyCollection<string> KnownCheats()
        {
            // Bootstrapping here makes the list show the full built-in set even before the first
            // Invoke.
            EnsureBootstrapped();
            // A copy of the keys is returned, so a later Register or ClearForTests does not change
            // a list already handed out.
            return new List<string>(handlers.Keys);
        }

        /// <summary>Test surface only — production code has no business here.</summary>
        public static void ClearForTests()
        {
            // Only the handler table and the flag are reset here. The simple-name type cache
            // survives, and the member caches are cleared by the next Bootstrap.
            handlers.Clear();
            _bootstrapped = false;
        }

        /// <summary>
        /// Loosely-typed values (an int may arrive as long or double) are
        /// converted to int; anything unparseable yields the fallback.
        /// </summary>
        private static int AsInt(object value, int fallback)
        {
            if (value != null)
            {
                // A boxed value must be unboxed to its exact type before it can be converted,
                // which is why each numeric type has its own branch. The casts truncate toward
                // zero: 2.9 becomes 2 and -2.9 becomes -2.
                if (value is int) return (int)value;
                if (value is long) return (int)(long)value;
                if (value is double) return (int)(double)value;
                if (value is float) return (int)(float)value;
                int parsed;
                // Any other type goes through its string form. The string "7" gives 7, while "7.5"
                // or "abc" fails to parse and gives the fallback.
                return int.TryParse(value.ToString(), out parsed) ? parsed : fallback;
            }
            // Null, such as a missing room property, also yields the fallback.
            return fallback;
        }

        /// <summary>
        /// Ordinal comparison makes cheat ids case-sensitive, so "killClient" and "KillClient" are
        /// different keys.
        /// </summary>
        private static readonly Dictionary<string, CheatHandler> handlers =
            new Dictionary<string, CheatHandler>(StringComparer.Ordinal);
        // Resolved-type cache: one assembly scan per name per process.
        private static readonly Dictionary<string, Type> _typeByShortName =
            new Dictionary<string, Type>(StringComparer.Ordinal);

        /// <summary>
        /// Searches every loaded assembly for an exact namespace-qualified name. GetType with
        /// throwOnError false returns null on a miss, so an absent type yields null instead of an
        /// exception. Results are not cached here; each caller keeps its own cache.
        /// </summary>
        private static Type ResolveType(string fullName)
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = asm.GetType(fullName, false);
                if (t != null) { return t; }
            }
            return null;
        }

        private static Type FindTypeByName(string shortName)
        {
            Type cached;
            // A null result is cached too. A name that failed once keeps resolving to null, even
            // if a matching assembly loads later, because nothing in this class clears this cache.
            if (_typeByShortName.TryGetValue(shortName, out cached)) { return cached; }
            // The lookup tries the name as given, then with the "Zalritor." prefix, then scans
            // every type of every loaded assembly for a matching simple name. The first match in
            // assembly order wins, so two types sharing a simple name resolve to whichever loads
            // first.
            Type found = ResolveType(shortName) ?? ResolveType("Zalritor." + shortName);
            if (found == null)
            {
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // An assembly with a type that fails to load still offers the types that did.
                    Type[] types;
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException ex) { types = ex.Types; }
                    foreach (Type t in types)
                    {
                        // ReflectionTypeLoadException.Types holds null in place of each type that
                        // failed to load, hence the null check.
                        if (t != null && t.Name == shortName) { found = t; break; }
                    }
                    if (found != null) { break; }
                }
            }
            _typeByShortName[shortName] = found;
            return found;
        }

        /// <summary>
        /// These are cached reflection handles for the game's singletons and their members. Each is
        /// filled by its getter on the first successful type resolution and reset to null by
        /// Bootstrap.
        /// </summary>
        private static Type _editorType;
        private static FieldInfo _editorSField;
        private static Type _gameManagerType;
        private static FieldInfo _gameManagerSField;
        private static MethodInfo _leaveRoomMethod;
        private static Type _gameType;
        private static FieldInfo _gameSField;
        private static FieldInfo _gameOtherPlayersField;
        private static FieldInfo _gameClientField;
        // Player (the roster element type) fields — see getRoster below.
        private static FieldInfo _playerActorIdField;
        private static FieldInfo _playerIsBotField;
        private static FieldInfo _playerNicknameField;
        private static FieldInfo _playerTeamNameField;
        private static FieldInfo _playerIsClientField;
        private static Type _chatType;
        private static FieldInfo _chatSField;         // mgChat.s
        private static FieldInfo _chatMessagesField;  // mgChat.messages
        private static FieldInfo _chatInputField;     // mgChat.inputField
        private static MethodInfo _chatSendMethod;    // mgChat.SendChat()
        private static Type _netPlayerType;
        private static Type _networkViewType;
        private static Type _pauseMenuPanelType;
        private static FieldInfo _pauseMenuPanelSField;
        private static MethodInfo _pauseMenuOpenMethod;
        private static MethodInfo _pauseMenuReturnToLobbyMethod;

        private static object GetEditor()
        {
            // The type is resolved only while _editorType is null, so if GameEditor is not loaded
            // the lookup is retried on every call. Once the type is found, the s field is cached
            // but read fresh each time, giving null whenever no editor instance exists. A non-null
            // result implies _editorType is set, which the editor wrappers in Bootstrap rely on
            // when they call _editorType.GetMethod.
            if (_editorType == null)
            {
                _editorType = ResolveType("Zalritor.GameEditor");
                if (_editorType != null)
                {
                    _editorSField = _editorType.GetField("s",
                        BindingFlags.Static | BindingFlags.Public);
                }
            }
            return _editorSField == null ? null : _editorSField.GetValue(null);
        }

        private static object GetGameManager()
        {
            // Uses the same lazy pattern as GetEditor. LeaveRoom is cached alongside, so
            // leaveRoomNow and switchTeam can check it once they have a non-null manager.
            if (_gameManagerType == null)
            {
                _gameManagerType = ResolveType("Zalritor.GameManager");
                if (_gameManagerType != null)
                {
                    _gameManagerSField = _gameManagerType.GetField("s",
                        BindingFlags.Static | BindingFlags.Public);
                    _leaveRoomMethod = _gameManagerType.GetMethod("LeaveRoom",
                        BindingFlags.Public | BindingFlags.Instance);
                }
            }
            return _gameManagerSField == null ? null : _gameManagerSField.GetValue(null);
        }

        private static object GetGame()
        {
            // Resolves three members at once: the static s instance, the public otherPlayers
            // roster and the non-public _client field, which only getRoster reads.
            if (_gameType == null)
            {
                _gameType = ResolveType("Zalritor.Game");
                if (_gameType != null)
                {
                    _gameSField = _gameType.GetField("s",
                        BindingFlags.Static | BindingFlags.Public);
                    _gameOtherPlayersField = _gameType.GetField("otherPlayers",
                        BindingFlags.Public | BindingFlags.Instance);
                    _gameClientField = _gameType.GetField("_client",
                        BindingFlags.NonPublic | BindingFlags.Instance);
                }
            }
            return _gameSField == null ? null : _gameSField.GetValue(null);
        }

        private static object GetGarageSelection()
        {
            // The active scene's name must be exactly "Garage"; in any other scene the static
            // selection fields are not read.
            if (SceneManager.GetActiveScene().name != "Garage")
            {
                return new { success = false, reason = "not-in-garage" };
            }
            Type arrowType = ResolveType("Zalritor.btn_garage_Arrow2");
            if (arrowType == null)
            {
                return new { success = false, reason = "no-garage-arrow-type" };
            }
            FieldInfo carField = arrowType.GetField("garageCar",
                BindingFlags.Static | BindingFlags.Public);
            // A missing field or a value that is not a GameObject gives a null car, which is
            // reported as an empty carName.
            GameObject car = carField == null ? null : carField.GetValue(null) as GameObject;
            FieldInfo chosenField = arrowType.GetField("curChosenNum",
                BindingFlags.Static | BindingFlags.Public);
            FieldInfo lockedField = arrowType.GetField("curChoiceLocked",
                BindingFlags.Static | BindingFlags.Public);
            // The casts unbox, so curChosenNum must hold an int and curChoiceLocked a bool; any
            // other field type throws, and Invoke reports cheat-threw. Missing fields give 0 and
            // false.
            return new
            {
                success = true,
                chosen = chosenField == null ? 0 : (int)(chosenField.GetValue(null) ?? 0),
                locked = lockedField != null && (bool)(lockedField.GetValue(null) ?? false),
                carName = car != null ? car.name : ""
            };
        }

        private static object CycleGarage(int direction)
        {
            // Uses the same scene gate as GetGarageSelection, so cycling is refused outside the
            // garage.
            if (SceneManager.GetActiveScene().name != "Garage")
            {
                return new { success = false, reason = "not-in-garage" };
            }
            Type arrowType = ResolveType("Zalritor.btn_garage_Arrow2");
            MethodInfo cycle = arrowType == null ? null
                : arrowType.GetMethod("CycleCar",
                    BindingFlags.Static | BindingFlags.Public);
            if (cycle == null)
            {
                return new { success = false, reason = "no-garage-cycle-method" };
            }
            // CycleCar receives the direction and null as its second argument. The argument array
            // must match its parameter count, or reflection throws and Invoke reports the failure.
            cycle.Invoke(null, new object[] { direction, null });
            // The state is read after the cycle, so it shows the newly selected car. Example:
            // cycleGarageNext calls CycleGarage(1), then reports chosen, locked and carName as
            // they stand afterwards.
            return GetGarageSelection();
        }

        /// <summary>
        /// AfterAssembliesLoaded runs before the first scene loads, so the table exists early.
        /// Handlers look up their game targets when invoked, not when registered.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        private static void RuntimeBootstrap()
        {
            Bootstrap();
            _bootstrapped = true;
        }

        private static void Bootstrap()
        {
            // Clearing first makes Bootstrap repeatable: a second run rebuilds the table instead
            // of layering onto the old one.
            handlers.Clear();
            // Every cached reflection handle is dropped so it is resolved again on next use. This
            // matters after ClearForTests, when the next call rebuilds everything from scratch.
            _editorType = null;
            _editorSField = null;
            _gameManagerType = null;
            _gameManagerSField = null;
            _leaveRoomMethod = null;
            _gameType = null;
            _gameSField = null;
            _gameOtherPlayersField = null;
            _gameClientField = null;
            _playerActorIdField = null;
            _playerIsBotField = null;
            _playerNicknameField = null;
            _playerTeamNameField = null;
            _playerIsClientField = null;
            _chatType = null;
            _chatSField = null;
            _chatMessagesField = null;
            _chatInputField = null;
            _chatSendMethod = null;
            _netPlayerType = null;
            _networkViewType = null;
            _pauseMenuPanelType = null;
            _pauseMenuPanelSField = null;
            _pauseMenuOpenMethod = null;
            _pauseMenuReturnToLobbyMethod = null;

            // Bridges onto GameEditor's dev-cheat methods.
            RegisterEditorCheat("killClient", "KillClient");
            // Each pair is a cheat id and a GameEditor method name. The method must be public,
            // instance and parameterless, because RegisterEditorCheat invokes it with no
            // arguments.
            RegisterEditorCheat("toggleClientKinematic", "ToggleClientKinematic");
            RegisterEditorCheat("hurtClient", "HurtClient");
            RegisterEditorCheat("makeClientInvincible", "MakeClientInvincible");
            RegisterEditorCheat("toggleBots", "ToggleBots");
            RegisterEditorCheat("togglePretendSlowFPS", "TogglePretendSlowFPS");
            RegisterEditorCheat("toggleBotShooting", "ToggleBotShooting");
            RegisterEditorCheat("forceEndRound", "ForceEndRound");
            RegisterEditorCheat("grabEnemyFlag", "GrabEnemyFlag");
            RegisterEditorCheat("toggleInfiniTurbo", "ToggleInfiniTurbo");
            RegisterEditorCheat("maxUpgrades", "MaxUpgrades");
            RegisterEditorCheat("toggleConsole", "ToggleConsole");
            RegisterEditorCheat("clearConsole", "ClearConsole");
            RegisterEditorCheat("teleportToEnemyBase", "TeleportToEnemyBase");
            RegisterEditorCheat("killAllBots", "KillAllBots");

            // Bot composition cheats, forwarded to GameEditor.
            Register("spawnBotDeathmatch", () =>
            {
                // This wrapper and the similar ones below look up their method on every call
                // instead of caching it. They return the method's own result, or null for a void
                // method.
                object editor = GetEditor();
                if (editor == null) { return new { success = false, name = "spawnBotDeathmatch", reason = "no-editor" }; }
                // _editorType is non-null here because GetEditor returns an instance only after
                // resolving the type.
                MethodInfo method = _editorType.GetMethod("SpawnBotDeathmatchCheat",
                    BindingFlags.Public | BindingFlags.Instance);
                return method == null
                    ? new { success = false, name = "spawnBotDeathmatch", reason = "no-method" }
                    : method.Invoke(editor, null);
            });
            Register("spawnBotTeamMatch", () =>
            {
                object editor = GetEditor();
                if (editor == null) { return new { success = false, name = "spawnBotTeamMatch", reason = "no-editor" }; }
                MethodInfo method = _editorType.GetMethod("SpawnBotTeamMatchCheat",
                    BindingFlags.Public | BindingFlags.Instance);
                // Passing Type.Missing as the only argument makes reflection use the parameter's
                // declared default, so SpawnBotTeamMatchCheat runs with its one optional parameter
                // at its default value.
                return method == null
                    ? new { success = false, name = "spawnBotTeamMatch", reason = "no-method" }
                    : method.Invoke(editor, new object[] { Type.Missing });
            });
            Register("spawnBotTeamMatchFull", () =>
            {
                object editor = GetEditor();
                if (editor == null) { return new { success = false, name = "spawnBotTeamMatchFull", reason = "no-editor" }; }
                MethodInfo method = _editorType.GetMethod("SpawnBotTeamMatchFullCheat",
                    BindingFlags.Public | BindingFlags.Instance);
                return method == null
                    ? new
                    {
                        success = false,
                        name = "spawnBotTeamMatchFull",
                        reason = "no-method"
                    }
                    : method.Invoke(editor, null);
            });
            Register("startAgentMatch", () =>
            {
                object editor = GetEditor();
                if (editor == null) { return new { success = false, name = "startAgentMatch", reason = "no-editor" }; }
                MethodInfo method = _editorType.GetMethod("StartAgentMatchCheat", BindingFlags.Public | BindingFlags.Instance);
                return method == null ? new { success = false, name = "startAgentMatch", reason = "no-method" } : method.Invoke(editor, null);
            });
            Register("beginAgentMatch", () =>
            {
                object editor = GetEditor();
                if (editor == null) { return new { success = false, name = "beginAgentMatch", reason = "no-editor" }; }
                MethodInfo method = _editorType.GetMethod("BeginAgentMatchCheat", BindingFlags.Public | BindingFlags.Instance);
                return method == null ? new { success = false, name = "beginAgentMatch", reason = "no-method" } : method.Invoke(editor, null);
            });
            Register("stopAgentMatch", () =>
            {
                object editor = GetEditor();
                if (editor == null) { return new { success = false, name = "stopAgentMatch", reason = "no-editor" }; }
                MethodInfo method = _editorType.GetMethod("StopAgentMatchCheat", BindingFlags.Public | BindingFlags.Instance);
                return method == null ? new { success = false, name = "stopAgentMatch", reason = "no-method" } : method.Invoke(editor, null);
            });
            Register("getAgentMatchState", () =>
            {
                object editor = GetEditor();
                if (editor == null) { return new { success = false, name = "getAgentMatchState", reason = "no-editor" }; }
                MethodInfo method = _editorType.GetMethod("GetAgentMatchStateCheat", BindingFlags.Public | BindingFlags.Instance);
                return method == null ? new { success = false, name = "getAgentMatchState", reason = "no-method" } : method.Invoke(editor, null);
            });
            Register("spawnBotsVsDummy", () =>
            {
                object editor = GetEditor();
                if (editor == null) { return new { success = false, name = "spawnBotsVsDummy", reason = "no-editor" }; }
                MethodInfo method = _editorType.GetMethod("SpawnBotsVsDummyCheat",
                    BindingFlags.Public | BindingFlags.Instance);
                // As with spawnBotTeamMatch, Type.Missing leaves the method's single optional
                // parameter at its default.
                return method == null
                    ? new { success = false, name = "spawnBotsVsDummy", reason = "no-method" }
                    : method.Invoke(editor, new object[] { Type.Missing });
            });
            Register("getBotState", () =>
            {
                object editor = GetEditor();
                if (editor == null) { return new { success = false, name = "getBotState", reason = "no-editor" }; }
                MethodInfo method = _editorType.GetMethod("GetBotStateCheat",
                    BindingFlags.Public | BindingFlags.Instance);
                return method == null
                    ? new { success = false, name = "getBotState", reason = "no-method" }
                    : method.Invoke(editor, null);
            });

            // GameManager.LeaveRoom(false) leaves the room; LeaveRoom(true) switches team.
            Register("leaveRoomNow", () =>
            {
                object gm = GetGameManager();
                if (gm == null) { return new { success = false, name = "leaveRoomNow", reason = "no-gamemanager" }; }
                // Checked after the manager because GetGameManager fills _leaveRoomMethod only
                // when it resolves the type. A missing type and a missing method are therefore
                // reported under different reasons.
                if (_leaveRoomMethod == null) { return new { success = false, name = "leaveRoomNow", reason = "no-method" }; }
                _leaveRoomMethod.Invoke(gm, new object[] { false });
                return new { success = true, name = "leaveRoomNow" };
            });
            Register("switchTeam", () =>
            {
                object gm = GetGameManager();
                if (gm == null) { return new { success = false, name = "switchTeam", reason = "no-gamemanager" }; }
                if (_leaveRoomMethod == null) { return new { success = false, name = "switchTeam", reason = "no-method" }; }
                _leaveRoomMethod.Invoke(gm, new object[] { true });
                return new { success = true, name = "switchTeam" };
            });

            Register("spawnNetworkBot", () =>
            {
                object editor = GetEditor();
                if (editor == null) { return new { success = false, name = "spawnNetworkBot", reason = "no-editor" }; }
                MethodInfo method = _editorType.GetMethod("SpawnNetworkBotCheat",
                    BindingFlags.Public | BindingFlags.Instance);
                return method == null
                    ? new { success = false, name = "spawnNetworkBot", reason = "no-method" }
                    : method.Invoke(editor, null);
            });

            // Peer-liveness cheats.
            Register("pingPeer", () =>
            {
                object editor = GetEditor();
                if (editor == null) { return new { success = false, name = "pingPeer", reason = "no-editor" }; }
                MethodInfo method = _editorType.GetMethod("PingPeerCheat",
                    BindingFlags.Public | BindingFlags.Instance);
                return method == null
                    ? new { success = false, name = "pingPeer", reason = "no-method" }
                    : method.Invoke(editor, null);
            });
            Register("getPeerPingState", () =>
            {
                object editor = GetEditor();
                if (editor == null) { return new { success = false, name = "getPeerPingState", reason = "no-editor" }; }
                MethodInfo method = _editorType.GetMethod("GetPeerPingStateCheat",
                    BindingFlags.Public | BindingFlags.Instance);
                return method == null
                    ? new { success = false, name = "getPeerPingState", reason = "no-method" }
                    : method.Invoke(editor, null);
            });

            // getRosterCount: pure observer — no game mutation, no serialized
            // identity/name list.
            Register("getRosterCount", () =>
            {
                object game = GetGame();
                if (game == null) { return new { success = false, name = "getRosterCount", reason = "no-game" }; }
                if (_gameOtherPlayersField == null)
                {
                    return new { success = false, name = "getRosterCount", reason = "no-otherplayers-field" };
                }
                System.Collections.IEnumerable rosterRaw =
                    _gameOtherPlayersField.GetValue(game) as System.Collections.IEnumerable;
                // Only otherPlayers is walked here. The local _client entry that getRoster adds
                // first is not included.
                var roster = new List<(int actorId, bool isBot, string nickname)>();
                if (rosterRaw != null)
                {
                    foreach (object player in rosterRaw)
                    {
                        if (player == null) { continue; }
                        Type playerType = player.GetType();
                        // The player field handles are shared with getRoster and resolved from the
                        // runtime type of the first non-null element. A field missing on that type
                        // stays null and is looked up again for each later element.
                        if (_playerActorIdField == null) { _playerActorIdField = playerType.GetField("actorID", BindingFlags.Public | BindingFlags.Instance); }
                        if (_playerIsBotField == null) { _playerIsBotField = playerType.GetField("isBot", BindingFlags.Public | BindingFlags.Instance); }
                        if (_playerNicknameField == null) { _playerNicknameField = playerType.GetField("nickname", BindingFlags.Public | BindingFlags.Instance); }
                        // Unboxing requires actorID to hold an int and isBot a bool. Missing
                        // fields give 0, false and "".
                        int actorId = _playerActorIdField == null ? 0 : (int)(_playerActorIdField.GetValue(player) ?? 0);
                        bool isBot = _playerIsBotField != null && (bool)(_playerIsBotField.GetValue(player) ?? false);
                        string nickname = _playerNicknameField == null ? "" : (_playerNicknameField.GetValue(player) as string ?? "");
                        roster.Add((actorId, isBot, nickname));
                    }
                }
                // The per-player tuples go to RosterSummary.Summarize, and its counts and
                // duplicate flags are copied into the result one to one.
                var summary = RosterSummary.Summarize(roster);
                return new
                {
                    success = true,
                    name = "getRosterCount",
                    total = summary.total,
                    humans = summary.humans,
                    bots = summary.bots,
                    distinctActors = summary.distinctActors,
                    hasDuplicateActor = summary.hasDuplicateActor,
                    distinctNames = summary.distinctNames,
                    hasDuplicateName = summary.hasDuplicateName
                };
            });

            Register("getLocalVehicleState", () =>
            {
                object game = GetGame();
                if (game == null) { return new { success = false, reason = "no-game" }; }
                // The local client comes from a public "client" property found by GetProperty, not
                // from the cached non-public _client field that getRoster reads.
                PropertyInfo clientProperty = game.GetType().GetProperty("client");
                object client = clientProperty == null ? null : clientProperty.GetValue(game);
                FieldInfo currentField = client == null ? null : client.GetType().GetField("curEntity");
                // The chain game.client, then curEntity, must end in a Component. Any break in it
                // (no property, null client, no field, or a null or non-Component value) is
                // reported as no-local-vehicle.
                Component current = currentField == null ? null : currentField.GetValue(client) as Component;
                if (current == null) { return new { success = false, reason = "no-local-vehicle" }; }
                Type carType = current.GetType();
                // turboActive is looked up with default public binding and turboDesired as
                // non-public. The entity counts as a car only when both exist.
                FieldInfo activeField = carType.GetField("turboActive");
                FieldInfo desiredField = carType.GetField("turboDesired",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                if (activeField == null || desiredField == null)
                {
                    return new { success = false, reason = "local-entity-is-not-a-car", name = current.name };
                }
                // The jet component is optional. Without it, isOnRunway and autoTurboOnRunway are
                // reported as false.
                FieldInfo jetField = carType.GetField("jetParams");
                Component jet = jetField == null ? null : jetField.GetValue(current) as Component;
                Type jetType = jet == null ? null : jet.GetType();
                FieldInfo runwayField = jetType == null ? null : jetType.GetField("isOnRunway");
                FieldInfo autoField = jetType == null ? null : jetType.GetField("autoTurboOnRunway");
                // colorRenderers is read from the direct base type because GetField on a derived
                // type does not return private fields declared on its base class.
                Type carBase = carType.BaseType;
                FieldInfo renderersField = carBase == null ? null : carBase.GetField("colorRenderers",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                MeshRenderer[] renderers = renderersField == null ? null : renderersField.GetValue(current) as MeshRenderer[];
                var materialNames = new List<string>();
                var textureNames = new List<string>();
                if (renderers != null)
                {
                    // Null renderers are skipped, but a renderer without a material still adds ""
                    // to both lists. So materialNames[i] and textureNames[i] always describe the
                    // same renderer. Example: one renderer with material "Body" and one with none
                    // give ["Body", ""] and [the body texture's name or "", ""].
                    foreach (MeshRenderer renderer in renderers)
                    {
                        if (renderer == null) { continue; }
                        // sharedMaterial reads the assigned asset without creating the
                        // per-renderer copy that renderer.material would create.
                        Material material = renderer.sharedMaterial;
                        materialNames.Add(material == null ? "" : material.name);
                        Texture main = material == null ? null : material.GetTexture("_MainTex");
                        textureNames.Add(main == null ? "" : main.name);
                    }
                }
                // InputManager is found by simple name through FindTypeByName, so any loaded
                // namespace is accepted and the result, even a miss, is cached for the process.
                Type inputType = FindTypeByName("InputManager");
                FieldInfo inputField = inputType == null ? null : inputType.GetField("s",
                    BindingFlags.Static | BindingFlags.Public);
                object input = inputField == null ? null : inputField.GetValue(null);
                MethodInfo turbo = input == null ? null : inputType.GetMethod("GetTurbo");
                // turboHeld is false unless both the InputManager instance and GetTurbo exist. The
                // result is unboxed as a bool.
                bool turboHeld = input != null && (bool)(turbo == null
                    ? false : turbo.Invoke(input, null) ?? false);
                PropertyInfo throttleProp = carType.GetProperty("throttle");
                // The null-conditional makes a client without a public teamName field yield a null
                // teamName instead of an exception.
                string teamName = client.GetType().GetField("teamName")?.GetValue(client) as string;
                // throttle is unboxed as a float and is 0 when the property is missing.
                // turboDesired and turboActive are read without a null check because both fields
                // were confirmed above.
                return new
                {
                    success = true,
                    name = current.name,
                    teamName,
                    throttle = (float)(throttleProp == null ? 0f : throttleProp.GetValue(current) ?? 0f),
                    turboHeld,
                    turboDesired = (bool)desiredField.GetValue(current),
                    turboActive = (bool)activeField.GetValue(current),
                    isOnRunway = jet != null && (bool)(runwayField == null ? false : runwayField.GetValue(jet) ?? false),
                    autoTurboOnRunway = jet != null && (bool)(autoField == null ? false : autoField.GetValue(jet) ?? false),
                    materialNames,
                    textureNames
                };
            });

            Register("debugShowResults", () =>
            {
                object editor = GetEditor();
                if (editor == null) { return new { success = false, name = "debugShowResults", reason = "no-editor" }; }
                object gm = GetGameManager();
                // Both the editor and the manager must exist before any state is changed, so a
                // failure here leaves dbResultsScreen untouched.
                if (gm == null) { return new { success = false, name = "debugShowResults", reason = "no-gamemanager" }; }
                FieldInfo dbField = _editorType.GetField("dbResultsScreen",
                    BindingFlags.Public | BindingFlags.Instance);
                if (dbField == null) { return new { success = false, name = "debugShowResults", reason = "no-dbresultsscreen-field" }; }
                // The flag is set before the two GameManager calls, which then run in order: sort,
                // then show. Either call is skipped without notice if its method is missing, and
                // the cheat still reports success.
                dbField.SetValue(editor, true);
                MethodInfo sortList = _gameManagerType.GetMethod("sortThePlayerList",
                    BindingFlags.Public | BindingFlags.Instance);
                sortList?.Invoke(gm, null);
                MethodInfo showResults = _gameManagerType.GetMethod("doShowResults",
                    BindingFlags.Public | BindingFlags.Instance);
                // doShowResults receives a fixed label string as its single argument.
                showResults?.Invoke(gm, new object[] { "QA: results screen probe" });
                return new { success = true, name = "debugShowResults" };
            });

            // Results state probe: reads gameState plus the ResultsScreen
            // singleton's visibility.
            Register("getResultsState", () =>
            {
                object game = GetGame();
                if (game == null) { return new { success = false, name = "getResultsState", reason = "no-game" }; }
                Type gameType = game.GetType();
                FieldInfo stateField = gameType.GetField("gameState",
                    BindingFlags.Public | BindingFlags.Instance);
                FieldInfo timeField = gameType.GetField("curTimeLeft",
                    BindingFlags.Public | BindingFlags.Instance);
                // A missing gameState field or a null value is reported as "unknown"; otherwise
                // the value's ToString is used, which for an enum is its member name.
                object state = stateField == null ? null : stateField.GetValue(game);
                FieldInfo winnerField = gameType.GetField("winningTeam",
                    BindingFlags.Public | BindingFlags.Instance);
                Type resultsType = FindTypeByName("ResultsScreen");
                FieldInfo instField = resultsType == null ? null : resultsType.GetField("s",
                    BindingFlags.Static | BindingFlags.Public);
                var screen = instField == null ? null : instField.GetValue(null) as MonoBehaviour;
                // curTimeLeft is unboxed as a double, so the field must hold a double, and it is
                // -1 when missing; winningTeam is "" when missing. screenActive also requires the
                // screen's GameObject to be active in the hierarchy, so a hidden instance shows
                // screenPresent true and screenActive false.
                return new
                {
                    success = true,
                    name = "getResultsState",
                    gameState = state == null ? "unknown" : state.ToString(),
                    curTimeLeft = (double)((timeField == null ? null : timeField.GetValue(game)) ?? -1.0),
                    winningTeam = (string)((winnerField == null ? null : winnerField.GetValue(game)) ?? ""),
                    screenPresent = screen != null,
                    screenActive = screen != null && screen.gameObject.activeInHierarchy
                };
            });

            // Class-level snapshots of the most recent projectile fire and
            // detonation: travel distance, fire time and lifetime counters.
            Register("getShellProbe", () =>
            {
                // mgProjectile is found by simple name. All four fields read are static, so the
                // probe needs no live projectile.
                Type shellType = FindTypeByName("mgProjectile");
                if (shellType == null) { return new { success = false, name = "getShellProbe", reason = "no-mgprojectile-type" }; }
                FieldInfo distField = shellType.GetField("lastTravelDist",
                    BindingFlags.Static | BindingFlags.Public);
                FieldInfo fireField = shellType.GetField("lastFireTime",
                    BindingFlags.Static | BindingFlags.Public);
                FieldInfo fireCountField = shellType.GetField("qaFireCount",
                    BindingFlags.Static | BindingFlags.Public);
                FieldInfo explodeCountField = shellType.GetField("qaExplodeCount",
                    BindingFlags.Static | BindingFlags.Public);
                // -1 marks a missing distance or fire-time field, and the counts default to 0.
                // Each cast unboxes and requires the field's exact type: float for the first two,
                // int for the counts.
                float travelDist = (float)((distField == null ? null : distField.GetValue(null)) ?? -1f);
                float fireTime = (float)((fireField == null ? null : fireField.GetValue(null)) ?? -1f);
                int fires = (int)((fireCountField == null ? null : fireCountField.GetValue(null)) ?? 0);
                int explodes = (int)((explodeCountField == null ? null : explodeCountField.GetValue(null)) ?? 0);
                // secondsSinceLastFire is measured against Time.time, so lastFireTime must be on
                // the same clock. Example: fired at 10.5 and read at 12.0 gives 1.5, while a
                // negative stored time gives -1.
                return new
                {
                    success = true,
                    name = "getShellProbe",
                    lastTravelDist = travelDist,
                    secondsSinceLastFire = fireTime < 0f ? -1f : Time.time - fireTime,
                    fireCount = fires,
                    explodeCount = explodes
                };
            });

            Register("getRoster", () =>
            {
                object game = GetGame();
                if (game == null) { return new { success = false, name = "getRoster", reason = "no-game" }; }
                if (_gameOtherPlayersField == null)
                {
                    return new { success = false, name = "getRoster", reason = "no-otherplayers-field" };
                }
                // entries holds the full per-player objects, and roster holds the tuples fed to
                // RosterSummary. AddPlayer appends to both together, so they keep the same length
                // and order.
                var entries = new List<object>();
                var roster = new List<(int actorId, bool isBot, string nickname)>();
                void AddPlayer(object player)
                {
                    if (player == null) { return; }
                    Type playerType = player.GetType();
                    if (_playerActorIdField == null) { _playerActorIdField = playerType.GetField("actorID", BindingFlags.Public | BindingFlags.Instance); }
                    if (_playerIsBotField == null) { _playerIsBotField = playerType.GetField("isBot", BindingFlags.Public | BindingFlags.Instance); }
                    if (_playerNicknameField == null) { _playerNicknameField = playerType.GetField("nickname", BindingFlags.Public | BindingFlags.Instance); }
                    // teamName and isClient are resolved only here; getRosterCount never fills
                    // these two caches.
                    if (_playerTeamNameField == null) { _playerTeamNameField = playerType.GetField("teamName", BindingFlags.Public | BindingFlags.Instance); }
                    if (_playerIsClientField == null) { _playerIsClientField = playerType.GetField("isClient", BindingFlags.Public | BindingFlags.Instance); }
                    int actorId = _playerActorIdField == null ? 0 : (int)(_playerActorIdField.GetValue(player) ?? 0);
                    bool isBot = _playerIsBotField != null && (bool)(_playerIsBotField.GetValue(player) ?? false);
                    bool isClient = _playerIsClientField != null && (bool)(_playerIsClientField.GetValue(player) ?? false);
                    string nickname = _playerNicknameField == null ? "" : (_playerNicknameField.GetValue(player) as string ?? "");
                    string teamName = _playerTeamNameField == null ? "" : (_playerTeamNameField.GetValue(player) as string ?? "");
                    entries.Add(new { actorId, nickname, teamName, isBot, isClient });
                    roster.Add((actorId, isBot, nickname));
                }
                // The local player from the non-public _client field is added first, then each
                // element of otherPlayers, and AddPlayer skips a null client. Example: a client
                // plus two other players gives count 3 with the client at index 0.
                AddPlayer(_gameClientField == null ? null : _gameClientField.GetValue(game));
                System.Collections.IEnumerable rosterRaw = _gameOtherPlayersField.GetValue(game) as System.Collections.IEnumerable;
                if (rosterRaw != null)
                {
                    foreach (object player in rosterRaw)
                    {
                        AddPlayer(player);
                    }
                }
                // Unlike getRosterCount, the summary input here includes the local player.
                var summary = RosterSummary.Summarize(roster);
                return new
                {
                    success = true,
                    name = "getRoster",
                    count = entries.Count,
                    players = entries,
                    distinctActors = summary.distinctActors,
                    hasDuplicateActor = summary.hasDuplicateActor,
                    distinctNames = summary.distinctNames,
                    hasDuplicateName = summary.hasDuplicateName
                };
            });

            Register("loadChosenMap", () =>
            {
                // MainMenu is resolved on every call rather than cached in a field, and the same
                // holds for createRoom and joinListedRoom.
                Type menuType = ResolveType("Zalritor.MainMenu");
                if (menuType == null) { return new { success = false, name = "loadChosenMap", reason = "no-mainmenu-type" }; }
                FieldInfo sField = menuType.GetField("s",
                    BindingFlags.Static | BindingFlags.Public);
                object menu = sField == null ? null : sField.GetValue(null);
                if (menu == null) { return new { success = false, name = "loadChosenMap", reason = "no-mainmenu-instance" }; }
                MethodInfo loadChosenMap = menuType.GetMethod("loadChosenMap",
                    BindingFlags.Public | BindingFlags.Instance);
                if (loadChosenMap == null) { return new { success = false, name = "loadChosenMap", reason = "no-method" }; }
                loadChosenMap.Invoke(menu, null);
                // Success means loadChosenMap returned without throwing; the resulting scene is
                // not checked.
                return new { success = true, name = "loadChosenMap" };
            });

            // The method group converts directly to CheatHandler because it takes no arguments and
            // returns object.
            Register("getGarageSelection", GetGarageSelection);

            // +1 and -1 are the only directions registered.
            Register("cycleGarageNext", () => CycleGarage(1));
            Register("cycleGaragePrevious", () => CycleGarage(-1));

            Register("chooseTeamRed", () =>
            {
                Type canvasType = ResolveType("Zalritor.CanvasGame");
                if (canvasType == null) { return new { success = false, name = "chooseTeamRed", reason = "no-canvasgame-type" }; }
                FieldInfo sField = canvasType.GetField("s",
                    BindingFlags.Static | BindingFlags.Public);
                object canvas = sField == null ? null : sField.GetValue(null);
                if (canvas == null) { return new { success = false, name = "chooseTeamRed", reason = "no-canvasgame-instance" }; }
                MethodInfo chooseTeam = canvasType.GetMethod("chooseTeam",
                    BindingFlags.Public | BindingFlags.Instance);
                if (chooseTeam == null) { return new { success = false, name = "chooseTeamRed", reason = "no-method" }; }
                FieldInfo panelField = canvasType.GetField("chooseTeamPanel",
                    BindingFlags.Public | BindingFlags.Instance);
                GameObject panel = panelField == null ? null : panelField.GetValue(canvas) as GameObject;
                // The team picker may not be shown; skip rather than invoke.
                if (panel == null || !panel.activeInHierarchy)
                {
                    // A hidden or missing picker counts as success with skipped set, not as a
                    // failure, and chooseTeam is not called.
                    return new { success = true, name = "chooseTeamRed", team = "red", skipped = "picker-not-shown" };
                }
                chooseTeam.Invoke(canvas, new object[] { "red" });
                // The (string) cast is needed because an anonymous-type member cannot be
                // initialized with an untyped null.
                return new { success = true, name = "chooseTeamRed", team = "red", skipped = (string)null };
            });

            // Host-side room creation on the first build-enabled, offered map.
            Register("createRoom", () =>
            {
                Type menuType = ResolveType("Zalritor.MainMenu");
                if (menuType == null) { return new { success = false, name = "createRoom", reason = "no-mainmenu-type" }; }
                FieldInfo sField = menuType.GetField("s",
                    BindingFlags.Static | BindingFlags.Public);
                object menu = sField == null ? null : sField.GetValue(null);
                if (menu == null) { return new { success = false, name = "createRoom", reason = "no-mainmenu-instance" }; }
                // The explicit parameter list selects the createRoom overload that takes exactly
                // one int, so other overloads with the same name are not matched.
                MethodInfo createRoom = menuType.GetMethod("createRoom",
                    BindingFlags.Public | BindingFlags.Instance,
                    null, new Type[] { typeof(int) }, null);
                if (createRoom == null) { return new { success = false, name = "createRoom", reason = "no-method" }; }
                // The index falls back to 0 whenever no map qualifies or the map data cannot be
                // read.
                int buildEnabledMapIndex = ResolveFirstBuildEnabledMapIndex();
                createRoom.Invoke(menu, new object[] { buildEnabledMapIndex });
                return new { success = true, name = "createRoom", map = buildEnabledMapIndex };
            });

            // Non-host join: picks a room from the runtime's listed rooms.
            Register("joinListedRoom", () =>
            {
                Type menuType = ResolveType("Zalritor.MainMenu");
                if (menuType == null) { return new { success = false, name = "joinListedRoom", reason = "no-mainmenu-type" }; }
                FieldInfo sField = menuType.GetField("s",
                    BindingFlags.Static | BindingFlags.Public);
                object menu = sField == null ? null : sField.GetValue(null);
                if (menu == null) { return new { success = false, name = "joinListedRoom", reason = "no-mainmenu-instance" }; }
                MethodInfo join = menuType.GetMethod("JoinRoomByName",
                    BindingFlags.Public | BindingFlags.Instance);
                if (join == null) { return new { success = false, name = "joinListedRoom", reason = "no-method" }; }
                RoomInfo[] rooms = NetworkSession.GetRoomList();
                if (rooms == null) { return new { success = false, name = "joinListedRoom", reason = "no-rooms" }; }
                // The list is presized from the room count, and null entries are skipped.
                var candidates = new List<RoomListSelector.Candidate>(rooms.Length);
                foreach (RoomInfo info in rooms)
                {
                    if (info == null) { continue; }
                    // minLevel defaults to 0 and maxLevel to -1 when a property is missing or
                    // unparseable, and mapName is null unless levelName holds a string. Example: a
                    // minLevel stored as long 5 gives 5, and an absent maxLevel gives -1.
                    candidates.Add(new RoomListSelector.Candidate
                    {
                        roomId = info.Name,
                        mapName = info.CustomProperties["levelName"] as string,
                        minLevel = AsInt(info.CustomProperties["minLevel"], 0),
                        maxLevel = AsInt(info.CustomProperties["maxLevel"], -1),
                        playerCount = info.PlayerCount
                    });
                }
                // The current room's name, or null when there is no current room, is handed to the
                // selector with the candidates.
                string ownRoom = NetworkSession.Room?.Name;
                if (!RoomListSelector.TrySelect(candidates, ownRoom,
                        out RoomListSelector.Candidate chosen, out string refusal))
                {
                    // On refusal, the selector's reason string becomes the failure reason,
                    // together with the number of listed rooms and the own room name.
                    return new
                    {
                        success = false,
                        name = "joinListedRoom",
                        reason = refusal,
                        listedRooms = candidates.Count,
                        ownRoom
                    };
                }
                // The argument order must match JoinRoomByName's parameters: room id, map name,
                // min level, max level.
                join.Invoke(menu, new object[]
                {
                    chosen.roomId, chosen.mapName, chosen.minLevel, chosen.maxLevel
                });
                return new
                {
                    success = true,
                    name = "joinListedRoom",
                    requestedRoom = chosen.roomId,
                    map = chosen.mapName,
                    roomPlayers = chosen.playerCount,
                    listedRooms = candidates.Count
                };
            });

            // Chat helpers: read back the message list and send a fixed probe line.
            Register("getChatState", () =>
            {
                object chat = GetChat();
                if (chat == null) { return new { success = false, name = "getChatState", reason = "no-chat" }; }
                // messages must be a List<string>; a field of another collection type is reported
                // as no-messages-field.
                List<string> lines =
                    _chatMessagesField == null ? null : _chatMessagesField.GetValue(chat) as List<string>;
                if (lines == null) { return new { success = false, name = "getChatState", reason = "no-messages-field" }; }
                // last is the final entry in list order, or "" for an empty list.
                return new
                {
                    success = true,
                    name = "getChatState",
                    count = lines.Count,
                    last = lines.Count > 0 ? lines[lines.Count - 1] : ""
                };
            });

            Register("sendChat", () =>
            {
                object chat = GetChat();
                if (chat == null) { return new { success = false, name = "sendChat", reason = "no-chat" }; }
                // The input field and SendChat are resolved together by GetChat, and either can be
                // missing on its own.
                if (_chatInputField == null || _chatSendMethod == null)
                {
                    return new { success = false, name = "sendChat", reason = "no-send-path" };
                }
                object input = _chatInputField.GetValue(chat);
                if (input == null)
                {
                    return new { success = false, name = "sendChat", reason = "no-inputfield" };
                }
                // Set the body before the call; SendChat() reads it from the input field.
                PropertyInfo textProp = input.GetType().GetProperty("text",
                    BindingFlags.Public | BindingFlags.Instance);
                if (textProp == null)
                {
                    return new { success = false, name = "sendChat", reason = "no-text-prop" };
                }
                // The body is a fixed string, so a later getChatState call can be compared against
                // it.
                textProp.SetValue(input, "qa-probe-chat");
                ParameterInfo[] sendParams = _chatSendMethod.GetParameters();
                // When SendChat takes one enum parameter, the enum value whose number is 0 is
                // passed; otherwise a boxed int 0 is passed. Either way exactly one argument is
                // supplied. Example: SendChat(SomeEnum k) receives (SomeEnum)0.
                object kind = sendParams.Length == 1 && sendParams[0].ParameterType.IsEnum
                    ? Enum.ToObject(sendParams[0].ParameterType, 0) : 0;
                _chatSendMethod.Invoke(chat, new object[] { kind });
                return new { success = true, name = "sendChat" };
            });

            Register("getSceneTankCount", () =>
            {
                // Both types are resolved by full name and cached only once found.
                Type netPlayerType = GetNetPlayerType();
                if (netPlayerType == null) { return new { success = false, name = "getSceneTankCount", reason = "no-netplayer-type" }; }
                Type networkViewType = GetNetworkViewType();
                if (networkViewType == null) { return new { success = false, name = "getSceneTankCount", reason = "no-networkview-type" }; }
                // FindObjectsSortMode.None skips sorting, so the order is arbitrary and only
                // counts are reported. This overload excludes inactive objects.
                UnityEngine.Object[] tanks = UnityEngine.Object.FindObjectsByType(netPlayerType, FindObjectsSortMode.None);
                if (tanks == null) { return new { success = false, name = "getSceneTankCount", reason = "find-failed" }; }
                PropertyInfo ownerProp = networkViewType.GetProperty("Owner",
                    BindingFlags.Public | BindingFlags.Instance);
                // Resolved from the runtime type of the first non-null owner and reused for every
                // later tank.
                FieldInfo actorField = null;
                var owners = new List<int>();
                int noOwnerCount = 0;
                foreach (UnityEngine.Object tankObj in tanks)
                {
                    Component tank = tankObj as Component;
                    if (tank == null) { continue; }
                    Component view = tank.GetComponent(networkViewType);
                    // With no NetworkView on the tank, or no Owner property, the owner is null and
                    // the tank counts as without an actor id.
                    object owner = view == null ? null : ownerProp?.GetValue(view);
                    int actorId = 0;
                    if (owner != null)
                    {
                        if (actorField == null)
                        {
                            actorField = owner.GetType().GetField("ActorId",
                                BindingFlags.Public | BindingFlags.Instance);
                        }
                        if (actorField != null)
                        {
                            actorId = (int)(actorField.GetValue(owner) ?? 0);
                        }
                    }
                    // Only positive actor ids count as owned. A tank with no view, no owner, no
                    // ActorId field or an id of 0 or less lands in ownedWithoutActorId.
                    if (actorId > 0)
                    {
                        owners.Add(actorId);
                    }
                    else
                    {
                        noOwnerCount++;
                    }
                }
                // Example: owner ids [3, 3, 5] give distinctOwners 2 and hasDuplicateOwner true.
                // total is tanks.Length, so an entry that is not a Component counts in total but
                // in neither owned bucket.
                int distinct = new HashSet<int>(owners).Count;
                bool hasDuplicate = owners.Count != distinct;
                return new
                {
                    success = true,
                    name = "getSceneTankCount",
                    total = tanks.Length,
                    ownedWithActorId = owners.Count,
                    ownedWithoutActorId = noOwnerCount,
                    distinctOwners = distinct,
                    hasDuplicateOwner = hasDuplicate
                };
            });

            // Local-UI cheats against the PauseMenuPanel singleton.
            Register("openPauseMenu", () =>
            {
                // GetPauseMenuPanel resolves the panel and both of its methods together, so the
                // method checks come after the instance check.
                object panel = GetPauseMenuPanel();
                if (panel == null) { return new { success = false, name = "openPauseMenu", reason = "no-pausemenupanel" }; }
                if (_pauseMenuOpenMethod == null) { return new { success = false, name = "openPauseMenu", reason = "no-method" }; }
                _pauseMenuOpenMethod.Invoke(panel, null);
                return new { success = true, name = "openPauseMenu" };
            });
            Register("returnToLobby", () =>
            {
                object panel = GetPauseMenuPanel();
                if (panel == null) { return new { success = false, name = "returnToLobby", reason = "no-pausemenupanel" }; }
                if (_pauseMenuReturnToLobbyMethod == null) { return new { success = false, name = "returnToLobby", reason = "no-method" }; }
                _pauseMenuReturnToLobbyMethod.Invoke(panel, null);
                return new { success = true, name = "returnToLobby" };
            });
            Register("quitGame", () =>
            {
                // Application.Quit has no effect in the Unity Editor; the reply object is built
                // after the quit request.
                Application.Quit();
                return new { success = true, name = "quitGame", quitRequested = true };
            });
        }

        private static object GetPauseMenuPanel()
        {
            // Uses the same lazy pattern as the other getters: the type lookup repeats until it
            // succeeds, and the instance is read fresh on each call.
            if (_pauseMenuPanelType == null)
            {
                _pauseMenuPanelType = ResolveType("Zalritor.PauseMenuPanel");
                if (_pauseMenuPanelType != null)
                {
                    _pauseMenuPanelSField = _pauseMenuPanelType.GetField("s",
                        BindingFlags.Static | BindingFlags.Public);
                    _pauseMenuOpenMethod = _pauseMenuPanelType.GetMethod("OpenPauseMenu",
                        BindingFlags.Public | BindingFlags.Instance);
                    _pauseMenuReturnToLobbyMethod = _pauseMenuPanelType.GetMethod("ReturnToLobby",
                        BindingFlags.Public | BindingFlags.Instance);
                }
            }
            return _pauseMenuPanelSField == null ? null : _pauseMenuPanelSField.GetValue(null);
        }

        private static object GetChat()
        {
            if (_chatType == null)
            {
                _chatType = ResolveType("Zalritor.mgChat");
                if (_chatType != null)
                {
                    _chatSField = _chatType.GetField("s",
                        BindingFlags.Static | BindingFlags.Public);
                    _chatMessagesField = _chatType.GetField("messages",
                        BindingFlags.Public | BindingFlags.Instance);
                    _chatInputField = _chatType.GetField("inputField",
                        BindingFlags.Public | BindingFlags.Instance);
                    // SendChat is looked up with both public and non-public binding, unlike the
                    // other methods this class calls, which must be public.
                    _chatSendMethod = _chatType.GetMethod("SendChat",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                }
            }
            return _chatSField == null ? null : _chatSField.GetValue(null);
        }

        private static Type GetNetPlayerType()
        {
            // Only a successful lookup is cached; a null result is retried on the next call.
            if (_netPlayerType == null)
            {
                _netPlayerType = ResolveType("Zalritor.mgNetPlayer");
            }
            return _netPlayerType;
        }

        private static Type GetNetworkViewType()
        {
            if (_networkViewType == null)
            {
                _networkViewType = ResolveType("Zalritor.Net.NetworkView");
            }
            return _networkViewType;
        }

        private static int ResolveFirstBuildEnabledMapIndex()
        {
            try
            {
                // Walks GameData.s, then settings, then maps, and returns the index of the first
                // entry that has a non-empty name and whose availability counts as offered. Any
                // null link along the way returns 0 at once.
                Type gameDataType = ResolveType("Zalritor.GameData");
                if (gameDataType == null) { return 0; }
                FieldInfo gameDataSField = gameDataType.GetField("s",
                    BindingFlags.Static | BindingFlags.Public);
                object gameData = gameDataSField == null ? null : gameDataSField.GetValue(null);
                if (gameData == null) { return 0; }
                FieldInfo settingsField = gameDataType.GetField("settings",
                    BindingFlags.Public | BindingFlags.Instance);
                object settings = settingsField == null ? null : settingsField.GetValue(gameData);
                if (settings == null) { return 0; }
                Type settingsType = settings.GetType();
                FieldInfo mapsField = settingsType.GetField("maps",
                    BindingFlags.Public | BindingFlags.Instance);
                Array maps = mapsField == null ? null : mapsField.GetValue(settings) as Array;
                // A missing or empty maps array also gives 0.
                if (maps == null || maps.Length == 0) { return 0; }
                for (int i = 0; i < maps.Length; i++)
                {
                    object entry = maps.GetValue(i);
                    // Null entries are skipped, but the loop index keeps counting, so the result
                    // is the position in the original array. Example: maps [null, an entry named
                    // "", "A" not offered, "B" offered] returns 3.
                    if (entry == null) { continue; }
                    Type entryType = entry.GetType();
                    FieldInfo nameField = entryType.GetField("name",
                        BindingFlags.Public | BindingFlags.Instance);
                    PropertyInfo nameProp = entryType.GetProperty("name",
                        BindingFlags.Public | BindingFlags.Instance);
                    // A public name field is tried first, and a public name property is used only
                    // when the field is absent or null.
                    object nameValue = nameField == null ? null : nameField.GetValue(entry);
                    if (nameValue == null)
                    {
                        nameValue = nameProp == null ? null : nameProp.GetValue(entry);
                    }
                    string mapName = nameValue as string;
                    if (string.IsNullOrEmpty(mapName))
                    {
                        continue;
                    }
                    MapDelivery delivery = MapDelivery.Streamed;
                    // An IMapContentSource entry supplies its own Delivery. Otherwise a public
                    // "delivery" field is read, and with neither the default Streamed is
                    // kept.
                    object value = entry is IMapContentSource content
                        ? content.Delivery
                        : entryType.GetField("delivery", BindingFlags.Public |
                            BindingFlags.Instance)?.GetValue(entry);
                    if (value != null)
                    {
                        // Convert.ToInt32 accepts a boxed enum or any integer-like value, and the
                        // number is then cast to MapDelivery.
                        delivery = (MapDelivery)Convert.ToInt32(value);
                    }
                    // The map counts only when MapAvailability.IsOffered accepts the availability
                    // reported for its name and delivery, and the first such map wins.
                    if (MapAvailability.IsOffered(
                        MapContentService.GetAvailability(mapName, delivery)))
                    {
                        return i;
                    }
                }
            }
            catch
            {
                // Any schema mismatch falls back to the first map.
            }
            // Also reached when no entry qualifies, so 0 is returned both when the first map is
            // offered and when nothing was found.
            return 0;
        }

        /// <summary>
        /// Bridge onto one of GameEditor's dev-cheat methods. The method is
        /// resolved lazily on first use, so bootstrap order against GameEditor
        /// does not matter.
        /// </summary>
        private static void RegisterEditorCheat(string cheatId, string methodName)
        {
            // Captured by the lambda, so each registered cheat keeps its own cached MethodInfo.
            // Bootstrap registers fresh lambdas, which drops these caches.
            MethodInfo method = null;
            Register(cheatId, () =>
            {
                object editor = GetEditor();
                // This no-editor object carries no name, unlike the no-method object below.
                if (editor == null) { return new { success = false, reason = "no-editor" }; }
                // _editorType is non-null here because GetEditor returned an instance. If the
                // method is not found, the lookup repeats on the next call.
                if (method == null)
                {
                    method = _editorType.GetMethod(methodName,
                        BindingFlags.Public | BindingFlags.Instance);
                }
                if (method == null)
                {
                    return new { success = false, reason = "no-method", name = cheatId };
                }
                // The editor method's return value is discarded and a fixed success object is
                // returned. In contrast, the Spawn/AgentMatch/Ping wrappers in Bootstrap return the
                // method's result as is, and a void method there yields null.
                method.Invoke(editor, null);
                return new { success = true, name = cheatId };
            });
        }
    }
}
