// Stands in for Unity's Addressables API.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;
namespace UnityEngine.AddressableAssets {
    /// <summary>
    /// Streamed content comes from one remote catalog, whose URL the player's runtime settings
    /// give: StreamingAssets/aa/settings.json, {"catalogUrl": "..."}.
    /// </summary>
    public static class Addressables {
        internal static ContentCatalog Catalog;
        static string RuntimeSettingsPath => Path.Combine(Application.streamingAssetsPath, "aa", "settings.json");
        /// <summary>
        /// Loads the catalog the settings name. A catalog already loaded from the same URL is
        /// reused; a failed load is tried again by the next call.
        /// </summary>
        public static AsyncOperationHandle<IResourceLocator> InitializeAsync(bool autoReleaseHandle) {
            AddressablesOperation operation;
            try {
                var url = ReadCatalogUrl();
                operation = Catalog != null && Catalog.SourceUrl == url
                    ? AddressablesOperation.Completed(Catalog, null)
                    : new ContentCatalogOperation(url);
            } catch (Exception e) {
                operation = AddressablesOperation.Completed(null, e);
            }
            return new AsyncOperationHandle<IResourceLocator>(operation.ReleaseWhenDone(autoReleaseHandle));
        }
        public static AsyncOperationHandle DownloadDependenciesAsync(object key) {
            if (!TryLocate(key, out var locations, out var error)) return new AsyncOperationHandle(AddressablesOperation.Completed(null, error));
            var bundles = new List<ContentLocation>();
            foreach (var location in locations)
                foreach (var dependency in location.Dependencies)
                    if (!bundles.Contains((ContentLocation)dependency)) bundles.Add((ContentLocation)dependency);
            return new AsyncOperationHandle(new BundleDownloadOperation(bundles));
        }
        public static AsyncOperationHandle<SceneInstance> LoadSceneAsync(object key, LoadSceneMode loadMode) {
            if (!TryLocate(key, out var locations, out var error)) return new AsyncOperationHandle<SceneInstance>(AddressablesOperation.Completed(null, error));
            return new AsyncOperationHandle<SceneInstance>(new SceneLoadOperation(((ContentLocation)locations[0]).InternalId, loadMode));
        }
        /// <summary>
        /// The handle stops being valid. Downloaded bundles stay cached.
        /// </summary>
        public static void Release(AsyncOperationHandle handle) {
            // Only a flag is set in this stub, whereas Unity's Addressables.Release also lowers
            // the handle's reference count and unloads what it loaded, such as bundles, once that
            // count reaches zero.
            if (handle.IsValid()) handle.Operation.Released = true;
        }
        static bool TryLocate(object key, out IList<IResourceLocation> locations, out Exception error) {
            locations = null;
            error = null;
            if (Catalog == null) error = new InvalidOperationException("Addressables has no content catalog loaded.");
            else if (!Catalog.Locate(key, typeof(SceneInstance), out locations)) error = new KeyNotFoundException("No location found for key '" + key + "'.");
            return error == null;
        }
        static string ReadCatalogUrl() {
            var path = RuntimeSettingsPath;
            if (!File.Exists(path)) throw new FileNotFoundException("Addressables runtime settings not found at " + path + ".", path);
            using (var doc = JsonDocument.Parse(File.ReadAllText(path))) {
                return doc.RootElement.GetProperty("catalogUrl").GetString();
            }
        }
    }
}
