// Stands in for Unity Addressables' IResourceLocation.
using System.Collections.Generic;
namespace UnityEngine.ResourceManagement.ResourceLocations {
    public interface IResourceLocation {
        /// <summary>
        /// The bundles a location needs; empty for a bundle itself.
        /// </summary>
        IList<IResourceLocation> Dependencies { get; }
        /// <summary>
        /// For a bundle, its AssetBundleRequestOptions.
        /// </summary>
        object Data { get; }
    }
}
