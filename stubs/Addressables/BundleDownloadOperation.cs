// Stands in for Unity Addressables' download of a key's bundles.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
namespace UnityEngine.AddressableAssets {
    /// <summary>
    /// Fetches every bundle not yet cached, then verifies and caches each one, and makes the
    /// scenes it holds loadable. Fails with the first error once all fetches have ended.
    /// </summary>
    internal sealed class BundleDownloadOperation : AddressablesOperation {
        readonly List<ContentLocation> _bundles;
        readonly Task<byte[]>[] _fetches;
        readonly long _total;
        long _received;
        public BundleDownloadOperation(List<ContentLocation> bundles) {
            _bundles = bundles;
            _fetches = new Task<byte[]>[bundles.Count];
            for (var i = 0; i < bundles.Count; i++) {
                var options = (AssetBundleRequestOptions)bundles[i].Data;
                _total += options.BundleSize;
                if (BundleCache.TryGet(options, out _)) _received += options.BundleSize;
                else _fetches[i] = FetchAsync(bundles[i].InternalId, n => Interlocked.Add(ref _received, n));
            }
        }
        protected override float Progress => _total > 0 ? Math.Min(1f, Interlocked.Read(ref _received) / (float)_total) : 0f;
        protected override void Poll() {
            foreach (var fetch in _fetches) if (fetch != null && !fetch.IsCompleted) return;
            Exception error = null;
            for (var i = 0; i < _bundles.Count; i++) {
                var options = (AssetBundleRequestOptions)_bundles[i].Data;
                string[] scenes;
                try {
                    if (_fetches[i] == null) BundleCache.TryGet(options, out scenes);
                    else if (!_fetches[i].IsCompletedSuccessfully) throw Unwrap(_fetches[i]);
                    else scenes = BundleCache.Store(options, _fetches[i].Result);
                } catch (Exception e) {
                    if (error == null) error = e;
                    continue;
                }
                foreach (var scene in scenes) UnityEngine.StandIn.Engine.SetSceneLoadable(scene, true);
            }
            if (error != null) Fail(error); else Succeed(null);
        }
    }
}
