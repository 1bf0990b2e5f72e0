/*
 * Handle for a map request that coroutines can yield on until it leaves Pending. The service
 * completes it once, with a status and an optional error, and updates Progress while a download
 * runs.
 */
using UnityEngine;
namespace Zalritor.MapContent {
    public enum MapContentStatus {
        Pending = 0, Succeeded = 1, NotInBuild = 2, NotSupportedYet = 3, Superseded = 4, Failed = 5,
        NotInCatalog = 6,
    }
    public sealed class MapContentOperation : CustomYieldInstruction {
        public MapContentStatus Status { get; private set; } = MapContentStatus.Pending;
        public string Error { get; private set; }
        public float Progress { get; internal set; }
        public string TargetScene { get; }
        public bool IsDone => Status != MapContentStatus.Pending;
        public bool Succeeded => Status == MapContentStatus.Succeeded;
        public override bool keepWaiting => !IsDone;
        public MapContentOperation(string targetScene) { TargetScene = targetScene; }
        /// <summary>
        /// The first completion wins and later calls are ignored, so a finished result never
        /// changes.
        /// </summary>
        internal void Complete(MapContentStatus status, string error = null) {
            if (IsDone) return;
            Status = status;
            Error = error;
        }
        /// <summary>
        /// Builds an operation that is already finished, for requests decided without any loading.
        /// </summary>
        internal static MapContentOperation Completed(string targetScene, MapContentStatus status, string error = null) {
            var op = new MapContentOperation(targetScene);
            op.Complete(status, error);
            return op;
        }
    }
}
