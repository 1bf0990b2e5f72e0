// Stands in for Unity Addressables' IResourceLocator.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.ResourceLocations;
namespace UnityEngine.AddressableAssets.ResourceLocators {
    public interface IResourceLocator {
        /// <summary>
        /// Finds the locations stored under key whose resource type is type (any type when type is
        /// null). Returns false when there are none.
        /// </summary>
        bool Locate(object key, Type type, out IList<IResourceLocation> locations);
    }
}
