using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;
namespace Zalritor.MapContent {
    /// <summary>
    /// Streamed map scenes from the Addressables content catalog. A map is listed only when every
    /// bundle it needs belongs to the slug's groups (see StreamedGroupScope).
    /// </summary>
    public sealed class AddressablesSceneCatalog : IStreamedSceneCatalog {
        readonly Func<string> _slugProvider;
        IResourceLocator _locator;
        public StreamedCatalogState State { get; private set; }
        public AddressablesSceneCatalog(Func<string> slugProvider) { _slugProvider = slugProvider; }
        /// <summary>
        /// A caller arriving while a load runs waits for that load. A failed load is tried again by
        /// the next call.
        /// </summary>
        public IEnumerator EnsureLoaded() {
            if (State == StreamedCatalogState.Loading) {
                while (State == StreamedCatalogState.Loading) yield return null;
                yield break;
            }
            if (State == StreamedCatalogState.Ready) yield break;
            State = StreamedCatalogState.Loading;
            var init = Addressables.InitializeAsync(false);
            while (!init.IsDone) yield return null;
            if (init.Status == AsyncOperationStatus.Succeeded) {
                _locator = init.Result;
                State = StreamedCatalogState.Ready;
            } else {
                Debug.LogWarning("[MapContent] The content catalog did not load: " + (init.OperationException != null ? init.OperationException.Message : "unknown error"));
                State = StreamedCatalogState.Failed;
            }
            Addressables.Release(init);
        }
        public bool Contains(string key) => BundlesOf(key) != null;
        /// <summary>
        /// Changes whenever any of the map's bundles changes.
        /// </summary>
        public string ContentId(string key) {
            var bundles = BundlesOf(key);
            return bundles != null ? StreamedContentId.Compute(bundles.Select(b => b.Hash)) : null;
        }
        /// <summary>
        /// MapContentService.ForcedDownloadFailure, when set, fails this one download with that
        /// reason and is then cleared.
        /// </summary>
        public StreamedRequest Download(string key) {
            var forced = MapContentService.ForcedDownloadFailure;
            if (!String.IsNullOrEmpty(forced)) {
                MapContentService.ForcedDownloadFailure = null;
                return new StreamedRequest(forced);
            }
            if (!Contains(key)) return new StreamedRequest("map-not-in-catalog");
            var download = Addressables.DownloadDependenciesAsync(key);
            return new StreamedRequest(download, download);
        }
        public void ReleaseDownload(StreamedRequest download) {
            if (download != null && download.Handle is AsyncOperationHandle handle) Addressables.Release(handle);
        }
        public StreamedRequest LoadScene(string key) {
            var load = Addressables.LoadSceneAsync(key, LoadSceneMode.Single);
            return new StreamedRequest(load, load);
        }
        public bool IsHandleLive(object handle) => handle is AsyncOperationHandle<SceneInstance> scene && scene.IsValid();
        public void Release(object handle) {
            if (handle is AsyncOperationHandle<SceneInstance> scene) Addressables.Release(scene);
        }
        /// <summary>
        /// Null unless the catalog is Ready, lists the key and every bundle it needs is in scope.
        /// </summary>
        List<AssetBundleRequestOptions> BundlesOf(string key) {
            if (State != StreamedCatalogState.Ready || String.IsNullOrEmpty(key)) return null;
            if (!_locator.Locate(key, typeof(SceneInstance), out var locations)) return null;
            var slug = _slugProvider != null ? _slugProvider() : null;
            var bundles = new List<AssetBundleRequestOptions>();
            foreach (var location in locations) {
                foreach (var dependency in location.Dependencies) {
                    if (!(dependency.Data is AssetBundleRequestOptions options)) continue;
                    if (!StreamedGroupScope.BelongsTo(options.BundleName, slug)) return null;
                    bundles.Add(options);
                }
            }
            return bundles;
        }
    }
}
