// Stands in for the content catalog that Unity Addressables loads from its remote load path.
using System;
using System.Collections.Generic;
using System.Text.Json;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;
namespace UnityEngine.AddressableAssets.ResourceLocators {
    /// <summary>
    /// Scene keys mapped to their locations, read from the content server's catalog:
    /// {"bundles":[{"name","url","hash","size"}],"scenes":[{"key","bundles":[names]}]}.
    /// Bundle URLs are resolved against the catalog's own URL.
    /// </summary>
    internal sealed class ContentCatalog : IResourceLocator {
        readonly Dictionary<string, List<IResourceLocation>> _locations = new Dictionary<string, List<IResourceLocation>>(StringComparer.Ordinal);
        public string SourceUrl { get; }
        ContentCatalog(string sourceUrl) { SourceUrl = sourceUrl; }
        public bool Locate(object key, Type type, out IList<IResourceLocation> locations) {
            locations = null;
            // Only string keys can match here, while Unity's locators also take other key objects.
            if (!(key is string name) || !_locations.TryGetValue(name, out var all)) return false;
            // The resource type must match exactly, while Unity's location map also accepts
            // locations whose type derives from the requested one.
            var found = all.FindAll(l => type == null || ((ContentLocation)l).ResourceType == type);
            if (found.Count == 0) return false;
            locations = found;
            return true;
        }
        /// <summary>
        /// Throws on malformed JSON, and when a scene names a bundle the catalog does not list.
        /// </summary>
        public static ContentCatalog Parse(string json, string sourceUrl) {
            var catalog = new ContentCatalog(sourceUrl);
            var baseUri = new Uri(sourceUrl);
            var bundles = new Dictionary<string, IResourceLocation>(StringComparer.Ordinal);
            using (var doc = JsonDocument.Parse(json)) {
                foreach (var bundle in doc.RootElement.GetProperty("bundles").EnumerateArray()) {
                    var options = new AssetBundleRequestOptions {
                        BundleName = bundle.GetProperty("name").GetString(),
                        Hash = bundle.GetProperty("hash").GetString(),
                        BundleSize = bundle.GetProperty("size").GetInt64(),
                    };
                    var url = new Uri(baseUri, bundle.GetProperty("url").GetString()).ToString();
                    bundles[options.BundleName] = new ContentLocation(url, typeof(AssetBundleRequestOptions), Array.Empty<IResourceLocation>(), options);
                }
                foreach (var scene in doc.RootElement.GetProperty("scenes").EnumerateArray()) {
                    var key = scene.GetProperty("key").GetString();
                    var dependencies = new List<IResourceLocation>();
                    foreach (var name in scene.GetProperty("bundles").EnumerateArray()) {
                        if (!bundles.TryGetValue(name.GetString(), out var dependency))
                            throw new FormatException("Scene '" + key + "' needs bundle '" + name.GetString() + "', which the catalog does not list.");
                        dependencies.Add(dependency);
                    }
                    if (!catalog._locations.TryGetValue(key, out var list)) catalog._locations[key] = list = new List<IResourceLocation>();
                    list.Add(new ContentLocation(key, typeof(SceneInstance), dependencies, null));
                }
            }
            return catalog;
        }
    }
}
