/*
 * Hosts the desktop React UI as a full-screen, transparent browser overlay that persists across
 * scenes. A before-scene-load bootstrap creates a persistent GameObject carrying this component.
 * Start and every active-scene change call TryStartup, which runs the Run coroutine only when the
 * startup gate arms, and Run reports back to the gate as started, retryable or fatal. Run waits
 * for the WebSocket relay port, starts a loopback static HTTP server over the StreamingAssets UI
 * folder, builds the browser URL and then the canvas, RawImage and WebBrowserUIBasic. Each frame,
 * Update checks engine connectivity, retargets the browser when the relay changes, reapplies scene
 * suppression and applies settled window resizes. RestartBrowser rebuilds the whole canvas when
 * the engine stays disconnected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Reflection;
using Zalritor.Core.Keys;
using Zalritor.Core.Math;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VoltstroStudios.UnityWebBrowser;
using VoltstroStudios.UnityWebBrowser.Communication;
using VoltstroStudios.UnityWebBrowser.Core;
using VoltstroStudios.UnityWebBrowser.Core.Engines;
using VoltstroStudios.UnityWebBrowser.Input;
using VoltstroStudios.UnityWebBrowser.Shared;
using Resolution = VoltstroStudios.UnityWebBrowser.Shared.Resolution;

namespace Zalritor.UI
{
    /// <summary>
    /// Desktop React/UWB <b>overlay</b> host. The UWB CEF browser renders the desktop React UI into a
    /// RawImage on a root canvas that survives scene changes; scenes listed by
    /// <see cref="ReactUiSystem.IsOverlaySuppressed"/> hide it.
    /// <para>
    /// <b>Lifecycle:</b> waits up to 20s for the active WebSocket UI relay, serves the UI bundle from
    /// StreamingAssets over a loopback HTTP server and points the browser at it with the relay port.
    /// Starts at most once per app session; stops when the hosting GameObject is destroyed.
    /// </para>
    /// <para><b>Crash-reap restart:</b> if the CEF host process dies the browser just goes dark.
    /// This host polls IsConnected and rebuilds the WebBrowserUIBasic on sustained disconnect
    /// (bounded retry: 3 restarts per 120s window).</para>
    /// </summary>
    public sealed class UwbDesktopUiHost : MonoBehaviour
    {
        /// <summary>
        /// Used by the static RefreshOverlayVisibility. Awake sets it, and OnDestroy clears it only
        /// while it still points at this instance.
        /// </summary>
        private static UwbDesktopUiHost s_instance;

        private const string LogTag = "[UWB-DESKTOP]";
        /// <summary>
        /// With PortRange 16, the static server tries ports 8734 through 8749 in order.
        /// </summary>
        private const int PreferredHttpPort = 8734;
        private const int PortRange = 16;
        /// <summary>
        /// Run polls for the relay port for this many realtime seconds before going idle.
        /// </summary>
        private const float RelayWaitTimeoutSec = 20f;
        private const int EngineStartupTimeoutMs = 30000;
        /// <summary>
        /// A changed window size is held back for this long before the browser is resized.
        /// </summary>
        private const float ResizeSettleSec = 0.35f;
        /// <summary>
        /// Only affects log text: when both max sides are below it, the cap is reported as
        /// "native".
        /// </summary>
        private const int MinBrowserSide = 320;
        /// <summary>
        /// Minimum realtime gap between two connectivity checks in MonitorEngineHealth.
        /// </summary>
        private const float EngineHealthCheckSec = 2.5f;
        /// <summary>
        /// A browser that has never connected is not restarted until this many seconds after it was
        /// built.
        /// </summary>
        private const float FirstConnectGraceSec = 30f;
        /// <summary>
        /// Together with RestartWindowSec, this bounds crash-reap restarts to three per 120-second
        /// window.
        /// </summary>
        private const int MaxRestartsPerWindow = 3;
        private const float RestartWindowSec = 120f;

        private WebBrowserUIBasic _browserUi;
        private GameObject _canvasGo;
        private DesktopUiStaticServer _staticServer;
        private readonly UwbDesktopUiStartupGate _startup = new UwbDesktopUiStartupGate();
        private string _browserUrl;
        /// <summary>
        /// Relay port the current browser URL was built with. SyncBrowserRelay compares it with the
        /// transport's live port.
        /// </summary>
        private int? _browserRelayPort;
        /// <summary>
        /// Transport instance the current URL came from. It is compared by reference, so a new
        /// transport triggers a retarget even when its port is the same.
        /// </summary>
        private WebGLPageTransport _browserTransport;
        private int _lastWidth;
        private int _lastHeight;
        /// <summary>
        /// Read once in Run from the environment. Every resolution computation passes these values
        /// as the cap.
        /// </summary>
        private int _maxBrowserWidth;
        private int _maxBrowserHeight;
        /// <summary>
        /// -1 means no resize is pending. Otherwise it holds the realtime at which the pending size
        /// is applied.
        /// </summary>
        private float _resizeSettleAt = -1f;
        private float _nextHealthCheckAt;
        /// <summary>
        /// -1 until the first BuildBrowser. It is reset on every rebuild, so each new browser gets
        /// its own first-connect grace period.
        /// </summary>
        private float _engineStartedAt = -1f;
        /// <summary>
        /// 0 means no restart window has been opened yet.
        /// </summary>
        private float _restartWindowStart;
        private int _restartCount;
        /// <summary>
        /// True while RestartBrowser tears the browser down and rebuilds it. Health checks, relay
        /// sync and resize all skip while it is set.
        /// </summary>
        private bool _restarting;
        /// <summary>
        /// Reset on every build. Once it is true, the first-connect grace no longer applies to that
        /// browser.
        /// </summary>
        private bool _everConnected;
        /// <summary>
        /// The environment is read once, when the component is constructed.
        /// </summary>
        private readonly bool _tracePointerInput = Environment.GetEnvironmentVariable("MG_UI_INPUT_TRACE") == "1";
        private int _pointerTraceCount;

        private void Awake() => s_instance = this;

        /// <summary>Re-apply suppression after minigame HUD show (see MiniGameHUD.Show).</summary>
        public static void ShowMatchUi() => RefreshOverlayVisibility();

        /// <summary>
        /// Does nothing before the host exists. Otherwise it re-evaluates suppression for the
        /// active scene.
        /// </summary>
        public static void RefreshOverlayVisibility()
        {
            if (s_instance == null) return;
            s_instance.ApplySceneSuppression(SceneManager.GetActiveScene().name);
        }

        /// <summary>
        /// Runs before the first scene loads. The Editor and builds are gated separately: the
        /// Editor uses its own toggle, while builds need the build flag and no
        /// UWB_DESKTOP_UI_DISABLE=1.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Bootstrap()
        {
            if (Application.isEditor)
            {
                if (!ReactUiSystem.DesktopUiEnabledInEditor)
                {
                    Debug.Log($"{LogTag} disabled in this Editor — re-enable via Telsalin ▸ QA ▸ Desktop React UI in Play Mode (or clear UWB_DESKTOP_UI_DISABLE).");
                    return;
                }
            }
            else
            {
                if (!ReactUiSystem.EnabledInBuilds) return;
                if (Environment.GetEnvironmentVariable("UWB_DESKTOP_UI_DISABLE") == "1") return;
            }

            // Keeps the player updating while the window is unfocused, so health polling and
            // resizing continue.
            Application.runInBackground = true;

            var go = new GameObject("UwbDesktopUiHost");
            // The canvas is parented under this object, so DontDestroyOnLoad keeps the overlay
            // alive across scene loads.
            DontDestroyOnLoad(go);
            go.AddComponent<UwbDesktopUiHost>();
        }

        // Start once; later scene changes retry through TryStartup.
        private void Start() => TryStartup();

        private void TryStartup()
        {
            // The gate decides whether a run may start. A second call while a run is active, or
            // after a start or a fatal failure, is left to the gate to refuse.
            if (!_startup.TryArm()) return;
            StartCoroutine(Run());
        }

        private IEnumerator Run()
        {
            // Wait for the active loopback UI relay.
            var deadline = Time.realtimeSinceStartup + RelayWaitTimeoutSec;
            // Polls once per frame on realtime, so a zero timescale does not stall the wait.
            while (Time.realtimeSinceStartup < deadline &&
                   (WebGLPageTransport.s == null || WebGLPageTransport.s.RelayPort == null))
                yield return null;

            // No bound relay: stay idle and retry on the next scene load.
            var port = WebGLPageTransport.s != null ? WebGLPageTransport.s.RelayPort : null;
            if (port == null)
            {
                var reason = WebGLPageTransport.s == null
                    ? "no WebGLPageTransport in the loaded scenes (BrariviaUIBridge missing?)"
                    : "WebGLPageTransport present but EditorUiWsRelay never bound a port (relay port range exhausted?)";
                Debug.LogWarning($"{LogTag} relay unavailable after {RelayWaitTimeoutSec:0}s — {reason}. " +
                                 "Desktop React UI is idle; it will retry on the next scene load.");
                _startup.MarkRetryable();
                yield break;
            }

            // The UI slug comes from the game settings, defaulting to tank-off.
            var slug = Zalritor.GameData.s != null && Zalritor.GameData.s.settings != null
                ? Zalritor.GameData.s.settings.uiSlug
                : "tank-off";
            // The slug maps to a folder relative to StreamingAssets. Its absence is fatal rather
            // than retryable, because a scene change cannot create it.
            var uiFolder = Path.Combine(Application.streamingAssetsPath, UiSlugPaths.Resolve(slug).DesktopUiFolder);
            if (!Directory.Exists(uiFolder))
            {
                Debug.LogError($"{LogTag} missing StreamingAssets desktop UI folder: {uiFolder}");
                _startup.MarkFatal();
                yield break;
            }

            // Reuses a server from an earlier attempt instead of binding a second port.
            if (_staticServer == null)
                _staticServer = DesktopUiStaticServer.Start(uiFolder, PreferredHttpPort, PortRange);
            if (_staticServer == null)
            {
                Debug.LogError($"{LogTag} failed to bind a loopback HTTP port for the desktop UI " +
                               $"in [{PreferredHttpPort}..{PreferredHttpPort + PortRange - 1}]; " +
                               "will retry on the next scene load.");
                _startup.MarkRetryable();
                yield break;
            }

            // The URL and relay are stored so RestartBrowser can reload the same URL and
            // SyncBrowserRelay can detect relay changes.
            var browserUrl = BuildBrowserUrl(_staticServer.BaseUrl, port.Value);
            _browserUrl = browserUrl;
            _browserRelayPort = port.Value;
            _browserTransport = WebGLPageTransport.s;
            // Cap the browser's internal resolution from the environment; fixed at startup.
            var maxSide = UwbBrowserResolutionPolicy.ReadMaxFromEnvironment(Environment.GetEnvironmentVariable);
            // Item1 is the width cap and Item2 the height cap.
            _maxBrowserWidth = maxSide.Item1;
            _maxBrowserHeight = maxSide.Item2;
            BuildBrowser(browserUrl);

            // BuildBrowser returns without setting _browserUi when the engine configuration asset
            // cannot be loaded.
            if (_browserUi == null)
            {
                Debug.LogWarning($"{LogTag} browser construction failed; desktop React UI disabled.");
                _startup.MarkFatal();
                yield break;
            }

            _startup.MarkStarted();
            var cap = _maxBrowserWidth < MinBrowserSide && _maxBrowserHeight < MinBrowserSide
                ? "native"
                : $"{_maxBrowserWidth}x{_maxBrowserHeight}";
            Debug.Log($"{LogTag} started UWB desktop UI url={browserUrl} osrCap={cap} browser={_lastWidth}x{_lastHeight}");
        }

        // The relay URL is escaped once for the query. UWB_UI_SERVER_BASE sets where shared UI assets
        // live; in the Editor it defaults to the loopback server's /ui path (empty in builds).
        private static string BuildBrowserUrl(string loopbackBase, int relayPort)
        {
            var path = loopbackBase.TrimEnd('/');
            // The ws value is already percent-encoded here, so it is not passed through
            // EscapeDataString again.
            var url = $"{path}?ws=ws%3A%2F%2F127.0.0.1%3A{relayPort}";
            var uiBase = Environment.GetEnvironmentVariable("UWB_UI_SERVER_BASE");
            if (Application.isEditor && string.IsNullOrEmpty(uiBase)) uiBase = path + "/ui";
            if (!string.IsNullOrEmpty(uiBase))
                url += "&uiBase=" + Uri.EscapeDataString(uiBase.Trim());
            return url;
        }

        private void BuildBrowser(string url)
        {
            // Loaded from a Resources folder by exact asset name. When it is missing, nothing is
            // built and _browserUi stays null.
            var engine = Resources.Load<Engine>("Cef Engine Configuration");
            if (engine == null)
            {
                Debug.LogError($"{LogTag} could not load UWB CEF engine configuration.");
                return;
            }

            // Root canvas child of this persistent GameObject: survives scene loads.
            var canvasGo = new GameObject("UwbDesktopUiCanvas");
            _canvasGo = canvasGo;
            canvasGo.transform.SetParent(transform, false);
            // The canvas stays inactive while it is being configured and is activated only after
            // the client is fully set up.
            canvasGo.SetActive(false);
            var canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws the overlay above screen-space canvases with lower
            // orders.
            canvas.sortingOrder = 5000;
            canvasGo.AddComponent<GraphicRaycaster>();

            var imageGo = new GameObject("UwbDesktopUiImage");
            imageGo.transform.SetParent(canvasGo.transform, false);
            var rect = imageGo.AddComponent<RectTransform>();
            // Anchors at 0 and 1 with zero offsets stretch the image over the whole canvas.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            var raw = imageGo.AddComponent<RawImage>();
            // Lets the GraphicRaycaster report hits on the image, which the pointer trace lists
            // alongside other UI.
            raw.raycastTarget = true;

            _browserUi = imageGo.AddComponent<WebBrowserUIBasic>();
            var client = _browserUi.browserClient;
            client.engine = engine;
            client.initialUrl = url;
            // The engine cache and log live under the persistent data path. The directory is
            // created first so both paths are valid.
            var cacheRoot = Path.Combine(Application.persistentDataPath, "WebBrowser");
            Directory.CreateDirectory(cacheRoot);
            client.CachePath = new FileInfo(Path.Combine(cacheRoot, "Cache"));
            client.LogPath = new FileInfo(Path.Combine(cacheRoot, "Engine.log"));
            // Sets the starting resolution through reflection, before the engine starts, and
            // records it in _lastWidth/_lastHeight.
            ApplyInternalResolution(client, Screen.width, Screen.height);
            // Fully transparent background, so the scene shows through wherever the page draws
            // nothing.
            client.backgroundColor = new Color32(0, 0, 0, 0);
            client.windowlessFrameRate = 60;
            client.engineStartupTimeout = EngineStartupTimeoutMs;
            client.communicationLayer = CreateCommunicationLayer();
            _browserUi.inputHandler = CreateInputHandler();

            // Starts the first-connect grace clock for this browser instance.
            _engineStartedAt = Time.realtimeSinceStartup;
            _everConnected = false;
            // The canvas is activated first, then suppression may immediately hide it again for
            // scenes listed as suppressed.
            canvasGo.SetActive(true);
            ApplySceneSuppression(SceneManager.GetActiveScene().name);
        }

        private void OnEnable() => SceneManager.activeSceneChanged += OnActiveSceneChanged;
        private void OnDisable() => SceneManager.activeSceneChanged -= OnActiveSceneChanged;

        /// <summary>
        /// Hides the overlay on every swap. Update shows it again only once SyncBrowserRelay
        /// reports the browser in sync with the relay, and only if the new scene is not suppressed.
        /// </summary>
        private void OnActiveSceneChanged(Scene from, Scene to)
        {
            // Hide the overlay on each scene swap; TryStartup no-ops once started.
            if (_canvasGo != null) _canvasGo.SetActive(false);
            TryStartup();
        }

        /// <summary>
        /// Toggles only when the current state disagrees. Active plus suppressed hides it, and
        /// inactive plus not suppressed shows it.
        /// </summary>
        private void ApplySceneSuppression(string sceneName)
        {
            if (_canvasGo == null) return;
            var suppress = ReactUiSystem.IsOverlaySuppressed(sceneName);
            if (_canvasGo.activeSelf == suppress) _canvasGo.SetActive(!suppress);
        }

        private static WebBrowserInputHandler CreateInputHandler()
        {
            // Pointer position comes from any pointer device, and scroll from the mouse only.
            var input = ScriptableObject.CreateInstance<WebBrowserInputSystemHandler>();
            input.pointPosition = new InputAction("uwbPointerPosition", InputActionType.Value, "<Pointer>/position", expectedControlType: "Vector2");
            input.scrollInput = new InputAction("uwbScroll", InputActionType.Value, "<Mouse>/scroll", expectedControlType: "Vector2");
            return input;
        }

        /// <summary>
        /// Writes the private "resolution" field directly. When that field is not found, the
        /// null-conditional call leaves the client's default resolution in place.
        /// </summary>
        private static void SetInitialResolution(WebBrowserClient client, Resolution resolution)
        {
            typeof(WebBrowserClient)
                .GetField("resolution", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.SetValue(client, resolution);
        }

        private static CommunicationLayer CreateCommunicationLayer()
        {
            // The Editor defaults to TCP; packaged builds use Pipes when the pipes assembly is present.
            // UWB_COMM_LAYER=pipes forces Pipes.
            var kind = Environment.GetEnvironmentVariable("UWB_COMM_LAYER");
            // Pipes are chosen when UWB_COMM_LAYER is "pipes" in any case, or when it is unset
            // outside the Editor. Any other value, such as "tcp", falls through to TCP.
            if (string.Equals(kind, "pipes", StringComparison.OrdinalIgnoreCase)
                || (string.IsNullOrEmpty(kind) && !Application.isEditor))
            {
                // Resolve the pipes type by name so a TCP-only install still works.
                var pipesType = Type.GetType(
                    "VoltstroStudios.UnityWebBrowser.Communication.Pipes.PipesCommunicationLayer" +
                    ", VoltstroStudios.UnityWebBrowser.Communication.Pipes");
                // Type.GetType returns null when that assembly is not loaded, which leads to the
                // TCP fallback below.
                if (pipesType != null)
                    return (CommunicationLayer)ScriptableObject.CreateInstance(pipesType);
                Debug.LogWarning($"{LogTag} Pipes requested but the pipes assembly is absent — using TCP.");
            }
                var tcp = ScriptableObject.CreateInstance<TCPCommunicationLayer>();
                // When no free pair is found, the layer keeps its own default ports. The fallback
                // values from the search are not used.
                if (TryFindFreeLoopbackPortPair(TcpPreferredInPort, TcpPortPairRange, out var inPort, out var outPort))
                {
                    tcp.inPort = inPort;
                    tcp.outPort = outPort;
                }
                else
                {
                    Debug.LogWarning($"{LogTag} no free loopback port pair in " +
                                     $"{TcpPreferredInPort}..{TcpPreferredInPort + TcpPortPairRange * 2 - 1} — " +
                                     "trying the default pair anyway.");
                }
                Debug.Log($"{LogTag} using TCP comms in={tcp.inPort} out={tcp.outPort}" +
                          (Application.isEditor ? " (Editor default; UWB_COMM_LAYER=pipes overrides)." : "."));
                return tcp;
        }

        // Pick a free loopback pair instead of UWB's fixed default pair
        // (a probe listener confirms the port is bindable).
        private const int TcpPreferredInPort = 5555;
        /// <summary>
        /// 16 pairs from 5555 cover ports 5555 through 5586.
        /// </summary>
        private const int TcpPortPairRange = 16;

        private static bool TryFindFreeLoopbackPortPair(int preferred, int pairs, out int inPort, out int outPort)
        {
            // Example: if 5555 or 5556 is bound, slot 1 tries 5557/5558, then slot 2 tries
            // 5559/5560, and so on.
            for (var i = 0; i < pairs; i++)
            {
                // out=in+1; keep pairs non-colliding per slot (5555/5556, 5557/5558, ...).
                var candidateIn = preferred + i * 2;
                if (IsLoopbackPortFree(candidateIn) && IsLoopbackPortFree(candidateIn + 1))
                {
                    inPort = candidateIn;
                    outPort = candidateIn + 1;
                    return true;
                }
            }
            // Returned only together with false.
            inPort = preferred;
            outPort = preferred + 1;
            return false;
        }

        /// <summary>
        /// A port counts as free when a loopback listener can start on it. The probe is stopped
        /// right away, releasing the port.
        /// </summary>
        private static bool IsLoopbackPortFree(int port)
        {
            TcpListener probe = null;
            try
            {
                probe = new TcpListener(IPAddress.Loopback, port);
                probe.Start();
                return true;
            }
            catch (SocketException) { return false; }
            finally
            {
                // A failing Stop() does not change the probe result.
                try { probe?.Stop(); } catch { /* no-op */ }
            }
        }

        /// <summary>
        /// Records the computed size so ApplyPendingResize can later tell whether the window size
        /// actually changed.
        /// </summary>
        private void ApplyInternalResolution(WebBrowserClient client, int windowW, int windowH)
        {
            (_lastWidth, _lastHeight) = UwbBrowserResolutionPolicy.ComputeInternalResolution(
                windowW, windowH, _maxBrowserWidth, _maxBrowserHeight);
            SetInitialResolution(client, new Resolution((uint)_lastWidth, (uint)_lastHeight));
        }

        /// <summary>
        /// Order matters: the health check may start a restart, which sets _restarting, so relay
        /// sync and resize skip that same frame.
        /// </summary>
        private void Update()
        {
            TracePointerInput();
            MonitorEngineHealth();
            if (SyncBrowserRelay())
                ApplySceneSuppression(SceneManager.GetActiveScene().name);
            ApplyPendingResize();
        }

        // Opt-in input trace: MG_UI_INPUT_TRACE=1 logs only the first eight primary clicks,
        // with the top Unity raycast hits and the browser's cursor position.
        private void TracePointerInput()
        {
            var mouse = Mouse.current;
            // Each click is logged only when tracing is on, a mouse exists and the left button
            // went down this frame. The counter caps output at eight lines.
            if (!_tracePointerInput || _pointerTraceCount >= 8 || mouse == null || !mouse.leftButton.wasPressedThisFrame)
                return;
            _pointerTraceCount++;
            var point = mouse.position.ReadValue();
            var events = EventSystem.current;
            var hits = new List<RaycastResult>();
            if (events != null)
            {
                var data = new PointerEventData(events) { position = point };
                events.RaycastAll(data, hits);
            }
            var names = new List<string>();
            // Lists at most five topmost hits, each tagged with its canvas sorting layer and
            // order, to show what sits above the browser image.
            for (var i = 0; i < Math.Min(hits.Count, 5); i++)
            {
                var go = hits[i].gameObject;
                var canvas = go.GetComponentInParent<Canvas>();
                names.Add(go.name + (canvas != null ? $"[{canvas.sortingLayerName}:{canvas.sortingOrder}]" : ""));
            }
            var browserPoint = _browserUi != null && _browserUi.inputHandler != null
                ? _browserUi.inputHandler.GetCursorPos()
                : Vector2.zero;
            Debug.Log($"[DesktopUiInput] click={_pointerTraceCount} point={point} " +
                $"screen={Screen.width}x{Screen.height} focus={Application.isFocused} " +
                $"module={events?.currentInputModule?.GetType().Name ?? "none"} " +
                $"browserConnected={_browserUi?.browserClient?.IsConnected} browserPoint={browserPoint} " +
                $"menuPresent={MainMenu.s != null} hits={string.Join("|", names)}");
        }

        // re-point an already-loaded browser when the loopback relay port changes (React reload for the new ws URL).
        private bool SyncBrowserRelay()
        {
            // Returns false while restarting or before the server and browser exist. The caller
            // then skips scene suppression for that frame.
            if (_restarting || _staticServer == null || _browserUi == null || _browserUi.browserClient == null) return false;
            var transport = WebGLPageTransport.s;
            // The second check uses Unity's overloaded bool conversion, which treats a destroyed
            // transport as missing even while the C# reference is non-null.
            var nextPort = transport != null && transport ? transport.RelayPort : null;
            if (nextPort == null) return false;
            // Already in sync: returning true lets Update reapply scene suppression, which
            // re-shows the overlay after a scene swap.
            if (ReferenceEquals(transport, _browserTransport) && nextPort == _browserRelayPort) return true;

            var client = _browserUi.browserClient;
            // Retargets only a browser that is initialized, ready and connected. Otherwise the
            // stored port stays stale and the check repeats next frame.
            if (!client.HasInitialized || !client.ReadySignalReceived || !client.IsConnected) return false;

            var url = BuildBrowserUrl(_staticServer.BaseUrl, nextPort.Value);
            try
            {
                client.LoadUrl(url);
                // State is updated only after LoadUrl succeeds, so a throw leaves the mismatch in
                // place and the retarget is retried on a later frame.
                _browserUrl = url;
                _browserRelayPort = nextPort;
                _browserTransport = transport;
                Debug.Log($"{LogTag} retargeted browser to active UI relay ws://127.0.0.1:{nextPort.Value}");
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"{LogTag} relay retarget to {nextPort.Value} deferred: {e.Message}");
                return false;
            }
        }

        // Crash-reap: the CEF host child dying is invisible to UWB's event callbacks.
        // IsConnected is the only observable; a sustained false rebuilds the whole
        // WebBrowserUIBasic (fresh host, fresh socket) on the last browser URL.
        private void MonitorEngineHealth()
        {
            if (_restarting || _browserUi == null || _browserUi.browserClient == null) return;
            var client = _browserUi.browserClient;
            // Checks are throttled to one per EngineHealthCheckSec, and only after the client
            // reports it has initialized.
            if (!client.HasInitialized) return; // still within UWB warm-up window
            if (Time.realtimeSinceStartup < _nextHealthCheckAt) return;
            _nextHealthCheckAt = Time.realtimeSinceStartup + EngineHealthCheckSec;

            if (client.IsConnected) { _everConnected = true; return; }
            // First-ever connect may legitimately lag the warm-up on cold starts.
            if (!_everConnected && _engineStartedAt >= 0f &&
                Time.realtimeSinceStartup < _engineStartedAt + FirstConnectGraceSec) return;

            // Bounded retry: at most 3 restarts per 120s window, then the host stops trying.
            if (_restartWindowStart <= 0f || Time.realtimeSinceStartup - _restartWindowStart > RestartWindowSec)
            {
                _restartWindowStart = Time.realtimeSinceStartup;
                _restartCount = 0;
            }
            if (_restartCount >= MaxRestartsPerWindow)
            {
                Debug.LogError($"{LogTag} CEF engine disconnected — restart budget exhausted " +
                               $"({MaxRestartsPerWindow}/{RestartWindowSec:0}s). Desktop React UI stays down.");
                // Disabling the component stops Update entirely, including relay sync, resize and
                // tracing. OnDisable also unsubscribes the scene-change handler.
                enabled = false;
                return;
            }
            _restartCount++;
            Debug.LogWarning($"{LogTag} CEF engine disconnected — crash-reap restart #{_restartCount}");
            StartCoroutine(RestartBrowser());
        }

        /// <summary>
        /// The deadline is set on the first frame a different size appears and is not pushed back
        /// by further changes. Whatever size is current when it passes is applied.
        /// </summary>
        private void ApplyPendingResize()
        {
            if (_browserUi == null || _browserUi.browserClient == null || _restarting) return;
            var (w, h) = UwbBrowserResolutionPolicy.ComputeInternalResolution(
                Screen.width, Screen.height, _maxBrowserWidth, _maxBrowserHeight);
            if (w == _lastWidth && h == _lastHeight) return;

            if (_resizeSettleAt < 0f)
            {
                _resizeSettleAt = Time.realtimeSinceStartup + ResizeSettleSec;
                return;
            }
            if (Time.realtimeSinceStartup >= _resizeSettleAt)
            {
                // The last size and deadline are updated before Resize, so a failing resize is
                // logged once rather than retried every frame.
                _lastWidth = w;
                _lastHeight = h;
                _resizeSettleAt = -1f;
                try
                {
                    _browserUi.browserClient.Resize(new Resolution((uint)w, (uint)h));
                    var cap = _maxBrowserWidth < MinBrowserSide && _maxBrowserHeight < MinBrowserSide
                        ? "native"
                        : $"{_maxBrowserWidth}x{_maxBrowserHeight}";
                    Debug.Log($"{LogTag} resized browser to {w}x{h} (window {Screen.width}x{Screen.height}, cap {cap}).");
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"{LogTag} browser resize to {w}x{h} failed: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Coroutine started by MonitorEngineHealth. It holds _restarting for its whole duration so
        /// no other per-frame logic touches the half-built browser.
        /// </summary>
        private IEnumerator RestartBrowser()
        {
            _restarting = true;
            if (_canvasGo != null)
            {
                // Pull down everything the old WebBrowserUIBasic owned.
                UnityEngine.Object.Destroy(_canvasGo);
                _canvasGo = null;
                _browserUi = null;
            }
            yield return null; // let the original object teardown settle one frame
            // _browserUrl is preserved so the restart reloads the last relay URL.
            if (!string.IsNullOrEmpty(_browserUrl))
                BuildBrowser(_browserUrl);
            _restarting = false;
            // Pushes the next health check out, so the rebuilt browser is not judged in the same
            // frame it was created.
            _nextHealthCheckAt = Time.realtimeSinceStartup + EngineHealthCheckSec;
        }

        /// <summary>
        /// The browser goes with this GameObject's children. Only the static server needs explicit
        /// disposal here.
        /// </summary>
        private void OnDestroy()
        {
            if (s_instance == this) s_instance = null;
            _staticServer?.Dispose();
            _staticServer = null;
        }

        /// <summary>Minimal loopback-only HTTP/1.1 GET server for packaged UWB StreamingAssets (same-origin desktop UI).</summary>
        private sealed class DesktopUiStaticServer : IDisposable
        {
            /// <summary>
            /// Owns the listening socket for the server's lifetime. Dispose stops it.
            /// </summary>
            private readonly TcpListener _listener;
            private readonly Thread _thread;
            private readonly string _root;
            private volatile bool _disposed;

            private DesktopUiStaticServer(TcpListener listener, string root, int port)
            {
                _listener = listener;
                // Stored as a full path with no trailing separator, which the prefix check in
                // ResolvePath relies on.
                _root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                BaseUrl = $"http://127.0.0.1:{port}/";
                // A background thread, so it does not keep the process alive at exit.
                _thread = new Thread(AcceptLoop) { IsBackground = true, Name = "TankOffDesktopUi-StaticServer" };
                _thread.Start();
            }

            public string BaseUrl { get; }

            public static DesktopUiStaticServer Start(string root, int preferredPort, int portRange)
            {
                // The first port that binds wins. Null means every port in the range failed.
                for (var port = preferredPort; port < preferredPort + portRange; port++)
                {
                    try
                    {
                        var listener = new TcpListener(IPAddress.Loopback, port);
                        listener.Start();
                        return new DesktopUiStaticServer(listener, root, port);
                    }
                    catch (SocketException)
                    {
                        // try the next port
                    }
                }
                return null;
            }

            private void AcceptLoop()
            {
                // Dispose stops the listener, which makes AcceptTcpClient throw. The catch then
                // sees _disposed and the loop ends.
                while (!_disposed)
                {
                    try
                    {
                        var client = _listener.AcceptTcpClient();
                        // Each connection is served on the thread pool, so one slow client does
                        // not block accepting others.
                        ThreadPool.QueueUserWorkItem(_ => Serve(client));
                    }
                    catch
                    {
                        // Sleeps on an unexpected accept error instead of spinning.
                        if (!_disposed)
                            Thread.Sleep(100);
                    }
                }
            }

            private void Serve(TcpClient client)
            {
                // Disposing the client closes the connection after the single response, matching
                // the Connection: close header.
                using (client)
                {
                    try
                    {
                        var stream = client.GetStream();
                        var request = ReadRequest(stream);
                        var path = ResolvePath(request);
                        // A rejected path or missing file becomes a 404 with a short plain-text
                        // body.
                        if (path == null || !File.Exists(path))
                        {
                            WriteResponse(stream, "404 Not Found", "text/plain", Encoding.UTF8.GetBytes("not found"));
                            return;
                        }
                        var data = File.ReadAllBytes(path);
                        WriteResponse(stream, "200 OK", ContentType(path), data);
                    }
                    catch
                    {
                        // ignore client connection errors
                    }
                }
            }

            private static string ReadRequest(NetworkStream stream)
            {
                var buffer = new byte[4096];
                // A single read of up to 4096 bytes. Only the request line is used.
                var read = stream.Read(buffer, 0, buffer.Length);
                if (read <= 0) return "";
                return Encoding.ASCII.GetString(buffer, 0, read);
            }

            private string ResolvePath(string request)
            {
                // Example: "GET /assets/app.js?v=2 HTTP/1.1" becomes "assets/app.js" under the
                // root. "GET / HTTP/1.1" maps to index.html, and any method other than GET returns
                // null.
                var end = request.IndexOf("\r\n", StringComparison.Ordinal);
                var line = end >= 0 ? request.Substring(0, end) : request;
                var parts = line.Split(' ');
                if (parts.Length < 2 || parts[0] != "GET") return null;
                var rawPath = parts[1].Split('?')[0].TrimStart('/');
                if (string.IsNullOrEmpty(rawPath)) rawPath = "index.html";
                // Percent-decoding happens before combining, and GetFullPath then resolves any
                // ".." segments before the containment check.
                rawPath = Uri.UnescapeDataString(rawPath).Replace('/', Path.DirectorySeparatorChar);
                var full = Path.GetFullPath(Path.Combine(_root, rawPath));
                // The full path must equal the root or start with root plus a separator, compared
                // case-insensitively. The separator keeps a sibling such as "<root>-x" from
                // matching.
                if (!full.Equals(_root, StringComparison.OrdinalIgnoreCase)
                    && !full.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return null;
                return full;
            }

            private static string ContentType(string path)
            {
                // Matched on the lowercased extension. Anything unlisted is sent as
                // application/octet-stream.
                switch (Path.GetExtension(path).ToLowerInvariant())
                {
                    case ".html":
                        return "text/html; charset=utf-8";
                    case ".js":
                        return "application/javascript; charset=utf-8";
                    case ".css":
                        return "text/css; charset=utf-8";
                    case ".json":
                        return "application/json; charset=utf-8";
                    case ".yaml":
                    case ".yml":
                        return "text/yaml; charset=utf-8";
                    default:
                        return "application/octet-stream";
                }
            }

            private static void WriteResponse(NetworkStream stream, string status, string contentType, byte[] body)
            {
                // Sends Content-Length and Connection: close so the browser knows where the body
                // ends. It also allows any origin to read the response.
                var header = Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 {status}\r\nContent-Type: {contentType}\r\nContent-Length: {body.Length}\r\nConnection: close\r\nAccess-Control-Allow-Origin: *\r\n\r\n");
                stream.Write(header, 0, header.Length);
                stream.Write(body, 0, body.Length);
            }

            /// <summary>
            /// Sets the flag before stopping the listener, so the accept loop exits instead of
            /// sleeping and retrying.
            /// </summary>
            public void Dispose()
            {
                _disposed = true;
                try
                {
                    _listener.Stop();
                }
                catch
                {
                    // no-op
                }
            }
        }
    }
}
