// Stands in for Unity Addressables' AssetBundleRequestOptions.
namespace UnityEngine.ResourceManagement.ResourceProviders {
    public class AssetBundleRequestOptions {
        /// <summary>
        /// Named after the group that built it, e.g. "shared.desert".
        /// </summary>
        public string BundleName { get; set; }
        /// <summary>
        /// Hex SHA-256 of the bundle's bytes; a download that does not match it fails.
        /// </summary>
        public string Hash { get; set; }
        public long BundleSize { get; set; }
    }
}
