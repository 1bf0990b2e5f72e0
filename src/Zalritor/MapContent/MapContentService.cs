/*
 * Routes scene changes and streamed-map downloads through one static entry point. Enter, Leave,
 * Reload and Banned go to Submit, which plans steps with SceneRoutePlanner, checks availability,
 * and then either starts a coroutine on a persistent runner or queues the request. At most one
 * route runs at a time (_active) and at most one waits (_pending); FinishRoute starts the waiting
 * one. Streamed targets first pass through PrepareStreamed, which waits for the catalog, downloads
 * the content and mirrors progress into the shared MapDownloadState. Ensure runs that same
 * download on its own as a prefetch.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace Zalritor.MapContent {
    public static class MapContentService {
        const string Tag = "[MapContent] ";
        /// <summary>
        /// Request held while another route runs; a later request for a different target replaces
        /// it.
        /// </summary>
        sealed class PendingRoute {
            public RoutePlan Plan;
            public MapContentOperation Operation;
            public MapDelivery Delivery;
        }
        static MapContentRunner _runner;
        /// <summary>
        /// Set together with _activeTarget in Start and cleared in FinishRoute; _activeTarget lets
        /// Submit compare a new request against the running one.
        /// </summary>
        static MapContentOperation _active;
        static string _activeTarget;
        static PendingRoute _pending;
        static bool _loggedDirectLoad;
        static IStreamedSceneCatalog _catalog;
        /// <summary>
        /// Makes KickCatalog start catalog loading only once per catalog; UseCatalog resets it.
        /// </summary>
        static bool _catalogKicked;
        /// <summary>
        /// Handle of the streamed scene currently loaded. Run replaces it after a route, and
        /// ReleaseResidentHandle drops it.
        /// </summary>
        static object _residentHandle;
        static MapDownloadState _downloadState = new MapDownloadState();
        public static MapDownloadState DownloadState => _downloadState;
        public static string ForcedDownloadFailure { get; set; }
        public static System.Func<string> SlugProvider { get; set; }
        /// <summary>
        /// Created on first use. The lambda reads SlugProvider each time it is called, so a
        /// provider assigned after creation still takes effect.
        /// </summary>
        public static IStreamedSceneCatalog Catalog =>
            _catalog ?? (_catalog = new AddressablesSceneCatalog(() => SlugProvider != null ? SlugProvider() : null));
        /// <summary>
        /// Resetting the flag lets the next availability query start loading the newly supplied
        /// catalog.
        /// </summary>
        public static void UseCatalog(IStreamedSceneCatalog catalog) {
            _catalog = catalog;
            _catalogKicked = false;
        }
        /// <summary>
        /// Reads _catalog directly, so asking never creates a catalog. Becomes false once the
        /// catalog reports the handle as no longer live.
        /// </summary>
        public static bool HoldsStreamedScene =>
            _residentHandle != null && _catalog != null && _catalog.IsHandleLive(_residentHandle);
        public static string ResidentScene { get; private set; }
        public static bool IsRouting => _active != null && !_active.IsDone;
        /// <summary>
        /// Clears every static at subsystem registration, so a play session does not inherit state
        /// from the previous one when Unity skips the domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() {
            _runner = null;
            _active = null;
            _activeTarget = null;
            _pending = null;
            _loggedDirectLoad = false;
            _catalog = null;
            _catalogKicked = false;
            _residentHandle = null;
            _downloadState = new MapDownloadState();
            ForcedDownloadFailure = null;
            SlugProvider = null;
            ResidentScene = null;
        }
        /// <summary>
        /// Empty names are never in the build; otherwise this asks Unity whether the scene is in
        /// the build settings.
        /// </summary>
        public static bool IsInBuild(string sceneName) {
            if (String.IsNullOrEmpty(sceneName)) return false;
            return Application.CanStreamedLevelBeLoaded(sceneName);
        }
        /// <summary>
        /// Built-in maps are checked against the build with an absent catalog. Streamed maps ignore
        /// the build, ask the catalog, and kick off catalog loading so that later calls can see
        /// Ready.
        /// </summary>
        public static MapAvailabilityStatus GetAvailability(string mapName, MapDelivery delivery) {
            if (delivery != MapDelivery.Streamed) return MapAvailability.Evaluate(mapName, delivery, IsInBuild(mapName), StreamedCatalogState.Absent, false);
            var catalog = Catalog;
            KickCatalog(catalog);
            return MapAvailability.Evaluate(mapName, delivery, false, catalog.State, catalog.Contains(mapName));
        }
        public static bool IsOffered(IMapContentSource map) => MapAvailability.IsOffered(GetAvailability(map));
        /// <summary>
        /// Does nothing outside play mode, when the catalog is already Ready, or after a first kick
        /// for this catalog.
        /// </summary>
        static void KickCatalog(IStreamedSceneCatalog catalog) {
            if (_catalogKicked || !Application.isPlaying || catalog.State == StreamedCatalogState.Ready) return;
            _catalogKicked = true;
            EnsureRunner().StartCoroutine(catalog.EnsureLoaded());
        }
        public static MapAvailabilityStatus GetAvailability(IMapContentSource map) => map != null ? GetAvailability(map.ContentName, map.Delivery) : MapAvailabilityStatus.UnknownMap;
        public static bool IsAvailable(string mapName, MapDelivery delivery) => GetAvailability(mapName, delivery) == MapAvailabilityStatus.Available;
        public static bool IsAvailable(IMapContentSource map) => GetAvailability(map) == MapAvailabilityStatus.Available;
        /// <summary>
        /// Returns null for built-in maps, empty names, or a catalog that is not yet Ready. Unlike
        /// GetAvailability, it never starts catalog loading.
        /// </summary>
        public static string GetContentId(string mapName, MapDelivery delivery) {
            if (delivery != MapDelivery.Streamed || String.IsNullOrEmpty(mapName)) return null;
            var catalog = Catalog;
            return catalog.State == StreamedCatalogState.Ready ? catalog.ContentId(mapName) : null;
        }
        public static string GetContentId(IMapContentSource map) => map != null ? GetContentId(map.ContentName, map.Delivery) : null;
        /// <summary>
        /// Makes a map's content available without entering it. Streamed maps are downloaded;
        /// everything else is answered at once from its availability.
        /// </summary>
        public static MapContentOperation Ensure(string mapName, MapDelivery delivery) {
            var availability = GetAvailability(mapName, delivery);
            // CatalogPending is prefetched too, because PrepareStreamed waits for the catalog
            // before deciding.
            if (delivery == MapDelivery.Streamed && (availability == MapAvailabilityStatus.Available || availability == MapAvailabilityStatus.CatalogPending)) {
                if (!Application.isPlaying) return MapContentOperation.Completed(mapName, MapContentStatus.Failed, "not-playing");
                var prefetch = new MapContentOperation(mapName);
                EnsureRunner().StartCoroutine(Prefetch(mapName, prefetch));
                return prefetch;
            }
            switch (availability) {
                // A non-streamed Available map is already in the build, so there is nothing to do.
                case MapAvailabilityStatus.Available: return MapContentOperation.Completed(mapName, MapContentStatus.Succeeded, null);
                case MapAvailabilityStatus.NotInCatalog: return MapContentOperation.Completed(mapName, MapContentStatus.NotInCatalog, "map-not-in-catalog");
                case MapAvailabilityStatus.NotSupportedYet: return MapContentOperation.Completed(mapName, MapContentStatus.NotSupportedYet, "map-streamed-not-supported-yet");
                case MapAvailabilityStatus.NotInBuild: return MapContentOperation.Completed(mapName, MapContentStatus.NotInBuild, "map-not-build-enabled");
                default: return MapContentOperation.Completed(mapName, MapContentStatus.Failed, "unknown-map");
            }
        }
        public static MapContentOperation Ensure(IMapContentSource map) => map != null ? Ensure(map.ContentName, map.Delivery) : Ensure(null, MapDelivery.BuiltIn);
        /// <summary>
        /// Returns null unless the last download failed with a retryable reason. It only repeats
        /// the download; it does not enter the map.
        /// </summary>
        public static MapContentOperation RetryDownload() => _downloadState.CanRetry ? Ensure(_downloadState.MapName, MapDelivery.Streamed) : null;
        public static MapContentOperation Enter(string sceneName, MapDelivery delivery = MapDelivery.BuiltIn) => Submit(RouteOp.Enter, sceneName, delivery);
        public static MapContentOperation Enter(IMapContentSource map) => Submit(RouteOp.Enter, map != null ? map.ContentName : null, map != null ? map.Delivery : MapDelivery.BuiltIn);
        public static MapContentOperation Leave() => Submit(RouteOp.Leave, null, MapDelivery.BuiltIn);
        public static MapContentOperation Reload(string mapName, MapDelivery delivery = MapDelivery.BuiltIn) => Submit(RouteOp.Reload, mapName, delivery);
        public static MapContentOperation Banned() => Submit(RouteOp.Banned, null, MapDelivery.BuiltIn);
        /// <summary>
        /// Rejects unplannable or unavailable targets with an already completed operation.
        /// Otherwise it either starts the route or folds it into the one in flight.
        /// </summary>
        static MapContentOperation Submit(RouteOp op, string sceneName, MapDelivery delivery) {
            var transitionLoadable = IsInBuild(SceneRoutePlanner.TransitionScene);
            var plan = SceneRoutePlanner.Plan(op, sceneName, transitionLoadable);
            if (!plan.IsValid) {
                Debug.LogError(Tag + op + " needs a scene name.");
                return MapContentOperation.Completed(null, MapContentStatus.Failed, "unknown-map");
            }
            // Leave and Banned always go to fixed scenes, which are checked as built-in.
            var deliveryFor = op == RouteOp.Enter || op == RouteOp.Reload ? delivery : MapDelivery.BuiltIn;
            var availability = GetAvailability(plan.TargetScene, deliveryFor);
            if (availability == MapAvailabilityStatus.NotSupportedYet) {
                Debug.LogError(Tag + "'" + plan.TargetScene + "' is Streamed content, and this player has no content catalog.");
                return MapContentOperation.Completed(plan.TargetScene, MapContentStatus.NotSupportedYet, "map-streamed-not-supported-yet");
            }
            if (availability == MapAvailabilityStatus.NotInCatalog) {
                Debug.LogError(Tag + "'" + plan.TargetScene + "' is Streamed content the catalog does not list; staying in the current scene.");
                return MapContentOperation.Completed(plan.TargetScene, MapContentStatus.NotInCatalog, "map-not-in-catalog");
            }
            // Any remaining status, such as UnknownMap or NotInBuild, is reported as NotInBuild.
            if (availability != MapAvailabilityStatus.Available && availability != MapAvailabilityStatus.CatalogPending) {
                Debug.LogError(Tag + "Scene '" + plan.TargetScene + "' is not in the build; staying in the current scene.");
                return MapContentOperation.Completed(plan.TargetScene, MapContentStatus.NotInBuild, "map-not-build-enabled");
            }
            if (!Application.isPlaying) return MapContentOperation.Completed(plan.TargetScene, MapContentStatus.Failed, "not-playing");
            // The direct-load warning is logged once per session, not on every route.
            if (plan.UsedDirectLoad && !_loggedDirectLoad) {
                _loggedDirectLoad = true;
                Debug.LogWarning(Tag + "'" + SceneRoutePlanner.TransitionScene + "' is not in this build; loading scenes directly without the memory-release hop.");
            }
            // While a route runs, repeating its target returns the running operation; for example,
            // a second Leave during a Leave gets the same handle. A different target becomes the
            // single waiting request.
            if (_active != null && !_active.IsDone) {
                if (SceneRoutePlanner.IsRedundant(_activeTarget, plan.TargetScene)) return _active;
                if (_pending != null) {
                    if (SceneRoutePlanner.IsRedundant(_pending.Plan.TargetScene, plan.TargetScene)) return _pending.Operation;
                    // The older waiting operation ends as Superseded and never runs.
                    _pending.Operation.Complete(MapContentStatus.Superseded);
                }
                _pending = new PendingRoute { Plan = plan, Operation = new MapContentOperation(plan.TargetScene), Delivery = deliveryFor };
                return _pending.Operation;
            }
            var operation = new MapContentOperation(plan.TargetScene);
            Start(plan, operation, deliveryFor);
            return operation;
        }
        /// <summary>
        /// The host object survives scene loads. Without that, the Single-mode loads in Run would
        /// destroy the runner and stop the coroutine running on it.
        /// </summary>
        static MapContentRunner EnsureRunner() {
            if (_runner == null) {
                var go = new GameObject("MapContentRunner");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _runner = go.AddComponent<MapContentRunner>();
            }
            return _runner;
        }
        /// <summary>
        /// Marks the route active before the coroutine starts, so that Submit calls made during it
        /// are queued.
        /// </summary>
        static void Start(RoutePlan plan, MapContentOperation operation, MapDelivery delivery) {
            _active = operation;
            _activeTarget = plan.TargetScene;
            EnsureRunner().StartCoroutine(Run(plan, operation, delivery));
        }
        /// <summary>
        /// Single-element arrays act as out slots, because iterator methods cannot take out or ref
        /// parameters. On success download[0] holds the request, and the caller must release it; on
        /// failure failure[0] holds the reason.
        /// </summary>
        static IEnumerator PrepareStreamed(
            string mapName,
            MapContentOperation operation,
            StreamedRequest[] download,
            string[] failure
        ) {
            var record = _downloadState;
            record.Begin(mapName);
            var catalog = Catalog;
            // Waits for one catalog load. If the catalog is still not Ready afterwards, for
            // example because loading failed, this ends with map-catalog-pending.
            if (catalog.State != StreamedCatalogState.Ready) yield return catalog.EnsureLoaded();
            if (catalog.State != StreamedCatalogState.Ready) {
                failure[0] = "map-catalog-pending";
                record.Fail(mapName, failure[0]);
                yield break;
            }
            if (!catalog.Contains(mapName)) {
                failure[0] = "map-not-in-catalog";
                record.Fail(mapName, failure[0]);
                yield break;
            }
            var request = catalog.Download(mapName);
            // Polls every frame, copying progress to both the operation and the shared download
            // record.
            while (!request.IsDone) {
                operation.Progress = request.Progress;
                record.Report(mapName, request.Progress);
                yield return null;
            }
            operation.Progress = request.Progress;
            if (request.Succeeded) {
                download[0] = request;
                record.Succeed(mapName);
                yield break;
            }
            Debug.LogError(Tag + "Download of '" + mapName + "' failed: " + request.Error);
            // A failed request is released here, so callers only ever release successful ones.
            catalog.ReleaseDownload(request);
            failure[0] = request.Error ?? "download-failed";
            record.Fail(mapName, failure[0]);
        }
        /// <summary>
        /// Only map-not-in-catalog gets its own status; every other reason, including
        /// map-catalog-pending, is Failed.
        /// </summary>
        static MapContentStatus StatusFor(string failure) =>
            failure == "map-not-in-catalog"
                ? MapContentStatus.NotInCatalog
                : MapContentStatus.Failed;
        /// <summary>
        /// Downloads and then releases the request at once, keeping no handle. Success means the
        /// download finished, not that a scene was loaded.
        /// </summary>
        static IEnumerator Prefetch(string mapName, MapContentOperation operation) {
            var download = new StreamedRequest[1];
            var failure = new string[1];
            yield return PrepareStreamed(mapName, operation, download, failure);
            if (download[0] != null) Catalog.ReleaseDownload(download[0]);
            if (failure[0] == null) operation.Complete(MapContentStatus.Succeeded);
            else operation.Complete(StatusFor(failure[0]), failure[0]);
        }
        // Release the previous streamed map's handle. A handle that is no longer live is dropped without a release.
        static void ReleaseResidentHandle() {
            if (_residentHandle == null) return;
            if (_catalog != null && _catalog.IsHandleLive(_residentHandle)) {
                Debug.Log(Tag + "Releasing the previous streamed map's handle explicitly.");
                _catalog.Release(_residentHandle);
            }
            _residentHandle = null;
        }
        /// <summary>
        /// Runs one route: the optional streamed download, then each plan step in order, then
        /// handle bookkeeping, an optional lobby fallback, and completion through FinishRoute.
        /// </summary>
        static IEnumerator Run(RoutePlan plan, MapContentOperation operation, MapDelivery delivery) {
            var ok = true;
            var failedAt = -1;
            var streamed = delivery == MapDelivery.Streamed;
            var download = new StreamedRequest[1];
            object newHandle = null;
            if (streamed) {
                var failure = new string[1];
                yield return PrepareStreamed(plan.TargetScene, operation, download, failure);
                // A download failure ends the route before any scene load, so the current scene
                // stays.
                if (failure[0] != null) {
                    FinishRoute(operation, StatusFor(failure[0]), failure[0]);
                    yield break;
                }
            }
            for (var i = 0; i < plan.Steps.Count; i++) {
                var step = plan.Steps[i];
                if (step.Kind == RouteStepKind.UnloadUnusedAssets) {
                    yield return Resources.UnloadUnusedAssets();
                    continue;
                }
                // Only the last step of a streamed route goes through the catalog; earlier steps,
                // such as the transition scene, load through SceneManager. In a direct plan the
                // single step is the streamed one.
                if (streamed && i == plan.Steps.Count - 1) {
                    var sceneLoad = Catalog.LoadScene(step.SceneName);
                    while (!sceneLoad.IsDone) yield return null;
                    if (!sceneLoad.Succeeded) {
                        ok = false;
                        failedAt = i;
                        Debug.LogError(Tag + "Could not load streamed scene '" + step.SceneName + "': " + sceneLoad.Error);
                        break;
                    }
                    newHandle = sceneLoad.Handle;
                } else {
                    var load = SceneManager.LoadSceneAsync(step.SceneName, LoadSceneMode.Single);
                    // A null result means Unity could not start the load at all.
                    if (load == null) {
                        ok = false;
                        failedAt = i;
                        Debug.LogError(Tag + "Could not start loading '" + step.SceneName + "'.");
                        break;
                    }
                    while (!load.isDone) yield return null;
                }
                // Once the first scene load has finished in Single mode, the old scene is gone and
                // its streamed handle is released. A failure at step 0 leaves both the scene and
                // its handle in place.
                if (i == 0) ReleaseResidentHandle();
            }
            // The download request is held until after the scene load and released whatever the
            // outcome.
            if (download[0] != null) Catalog.ReleaseDownload(download[0]);
            if (newHandle != null) _residentHandle = newHandle;
            // A failure after an earlier step has already changed scenes, such as the target
            // failing once Transition has loaded, sends the player to the lobby. A failure at step
            // 0 keeps the original scene, and a failed lobby route does not retry itself.
            if (!ok && failedAt > 0 && plan.TargetScene != SceneRoutePlanner.LobbyScene) {
                var fallback = SceneManager.LoadSceneAsync(SceneRoutePlanner.LobbyScene, LoadSceneMode.Single);
                while (fallback != null && !fallback.isDone) yield return null;
            }
            // Records the target only for a successful Enter or Reload; Leave, Banned and failures
            // leave it null.
            ResidentScene = ok && (plan.Op == RouteOp.Enter || plan.Op == RouteOp.Reload) ? plan.TargetScene : null;
            FinishRoute(operation, ok ? MapContentStatus.Succeeded : MapContentStatus.Failed, ok ? null : "load-failed");

        }
        /// <summary>
        /// Clears the active route before completing it, then promotes the waiting request, which
        /// becomes the new active route.
        /// </summary>
        static void FinishRoute(MapContentOperation operation, MapContentStatus status, string error) {
            _active = null;
            _activeTarget = null;
            operation.Complete(status, error);
            if (_pending != null) {
                var pending = _pending;
                _pending = null;
                Start(pending.Plan, pending.Operation, pending.Delivery);
            }
        }
    }
}
