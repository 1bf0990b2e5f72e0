// Stands in for Unity's bundle cache, which keeps downloaded Addressables bundles.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using UnityEngine.ResourceManagement.ResourceProviders;
namespace UnityEngine.AddressableAssets {
    /// <summary>
    /// Verified bundles by name and hash, each with the scenes it holds. A bundle is a JSON
    /// document {"scenes":[names]}.
    /// </summary>
    internal static class BundleCache {
        static readonly Dictionary<string, string[]> _scenes = new Dictionary<string, string[]>(StringComparer.Ordinal);
        static string KeyOf(AssetBundleRequestOptions options) => options.BundleName + "@" + options.Hash;
        public static bool TryGet(AssetBundleRequestOptions options, out string[] scenes) {
            lock (_scenes) return _scenes.TryGetValue(KeyOf(options), out scenes);
        }
        /// <summary>
        /// Throws when the bytes do not match the catalog's hash or are not a bundle.
        /// </summary>
        public static string[] Store(AssetBundleRequestOptions options, byte[] bytes) {
            var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            if (!String.Equals(hash, options.Hash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Bundle '" + options.BundleName + "' failed its hash check (expected " + options.Hash + ", got " + hash + ").");
            var scenes = new List<string>();
            using (var doc = JsonDocument.Parse(bytes)) {
                foreach (var scene in doc.RootElement.GetProperty("scenes").EnumerateArray()) scenes.Add(scene.GetString());
            }
            lock (_scenes) _scenes[KeyOf(options)] = scenes.ToArray();
            return scenes.ToArray();
        }
    }
}
