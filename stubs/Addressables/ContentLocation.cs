// Stands in for the resource locations of Unity Addressables' content catalogs.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.ResourceLocations;
namespace UnityEngine.AddressableAssets.ResourceLocators {
    /// <summary>
    /// A scene (InternalId is the scene name) or a bundle (InternalId is its URL).
    /// </summary>
    internal sealed class ContentLocation : IResourceLocation {
        public string InternalId { get; }
        public Type ResourceType { get; }
        public IList<IResourceLocation> Dependencies { get; }
        public object Data { get; }
        public ContentLocation(string internalId, Type resourceType, IList<IResourceLocation> dependencies, object data) {
            InternalId = internalId;
            ResourceType = resourceType;
            Dependencies = dependencies;
            Data = data;
        }
    }
}
