// Stand-in for Unity's Resources: loads the assets the host registered under their Resources paths.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, List<Object>> assets = new Dictionary<string, List<Object>>(StringComparer.OrdinalIgnoreCase);

        internal static void Reset() => assets.Clear();

        internal static void Register(string path, Object asset)
        {
            path = Normalize(path);
            if (!assets.TryGetValue(path, out var list)) assets[path] = list = new List<Object>();
            list.Remove(asset);
            list.Insert(0, asset);
            if (!(asset is GameObject) && !(asset is Component)) Objects.RegisterAsset(asset);
        }

        static string Normalize(string path) => (path ?? "").Replace('\\', '/').Trim('/');

        static Object As(Object asset, Type type)
        {
            if (asset == null) return null;
            if (type.IsInstanceOfType(asset)) return asset;
            if (asset is GameObject go && (typeof(Component).IsAssignableFrom(type) || type.IsInterface)) return go.GetComponent(type);
            return null;
        }

        public static Object Load(string path) => Load(path, typeof(Object));

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (!assets.TryGetValue(Normalize(path), out var list)) return null;
            foreach (var a in list)
            {
                var found = As(a, systemTypeInstance);
                if (found != null) return found;
            }
            return null;
        }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));

        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            var folder = Normalize(path);
            return assets.Where(p => folder.Length == 0 || p.Key.Equals(folder, StringComparison.OrdinalIgnoreCase) || p.Key.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase))
                .SelectMany(p => p.Value).Select(a => As(a, systemTypeInstance)).Where(a => a != null).ToArray();
        }

        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();

        public static ResourceRequest LoadAsync(string path) => LoadAsync(path, typeof(Object));
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));

        public static ResourceRequest LoadAsync(string path, Type type)
        {
            var request = new ResourceRequest(Load(path, type));
            // The request is finished before it is returned, so its asset is ready at once,
            // whereas Unity's LoadAsync request completes on a later frame.
            request.Finish();
            return request;
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation();
            op.Finish();
            // The operation finishes at once and frees nothing, unlike Unity, which unloads
            // unreferenced assets.
            return op;
        }

        /// <summary>
        /// The body is empty here, so the asset stays registered and loaded, unlike Unity, which
        /// frees the asset's memory.
        /// </summary>
        public static void UnloadAsset(Object assetToUnload) { }
    }
}
