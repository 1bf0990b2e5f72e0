/*
 * Tracks one streamed-map download for display and retry: phase, map, progress, failure reason and
 * attempt count, raising Changed on each visible change. MapContentService calls Begin, Report,
 * Succeed and Fail from its download coroutine. Report, Succeed and Fail ignore calls for another
 * map or when nothing is downloading.
 */
using System;
namespace Zalritor.MapContent {
    public enum MapDownloadPhase {
        Idle = 0, Downloading = 1, Failed = 2,
    }
    public sealed class MapDownloadState {
        public const string StateIdle = "idle", StateDownloading = "downloading", StateFailed = "failed";
        public MapDownloadPhase Phase { get; private set; } = MapDownloadPhase.Idle;
        public string MapName { get; private set; }
        public string Reason { get; private set; }
        public float Progress => _progress;
        public int Attempt { get; private set; }
        public event Action Changed;
        float _progress;
        public bool CanRetry => Phase == MapDownloadPhase.Failed && !String.IsNullOrEmpty(MapName);
        /// <summary>
        /// Maps a phase to its string constant; any value other than Downloading or Failed reads as
        /// idle.
        /// </summary>
        public static string PhaseName(MapDownloadPhase phase) {
            switch (phase) {
                case MapDownloadPhase.Downloading: return StateDownloading;
                case MapDownloadPhase.Failed: return StateFailed;
                default: return StateIdle;
            }
        }
        /// <summary>
        /// These two reasons cannot change by retrying, so Fail clears the record instead of
        /// offering a retry.
        /// </summary>
        public static bool IsRetryable(string reason) {
            return reason != "map-not-in-catalog" && reason != "map-streamed-not-supported-yet";
        }
        /// <summary>
        /// Attempt counting: a new map starts at 1, the same map after a failure adds one, and the
        /// same map from idle restarts at 1. For example, Begin A, Fail A, Begin A gives Attempt 2.
        /// A repeated Begin while already downloading leaves the count unchanged.
        /// </summary>
        public void Begin(string mapName) {
            if (String.IsNullOrEmpty(mapName)) return;
            if (mapName != MapName) Attempt = 1;
            else if (Phase == MapDownloadPhase.Failed) Attempt++;
            else if (Phase == MapDownloadPhase.Idle) Attempt = 1;
            Phase = MapDownloadPhase.Downloading;
            MapName = mapName;
            Reason = null;
            _progress = 0f;
            if (Changed != null) Changed();
        }
        /// <summary>
        /// Clamps to 0..1 and skips Changed when the clamped value equals the current one, so an
        /// unchanged poll raises no event.
        /// </summary>
        public void Report(string mapName, float progress) {
            if (Phase != MapDownloadPhase.Downloading || mapName != MapName) return;
            var clamped = progress < 0f ? 0f : progress > 1f ? 1f : progress;
            if (clamped == _progress) return;
            _progress = clamped;
            if (Changed != null) Changed();
        }
        /// <summary>
        /// Success clears the record, so MapName becomes null and the next Begin counts as attempt
        /// 1.
        /// </summary>
        public void Succeed(string mapName) {
            if (Phase != MapDownloadPhase.Downloading || mapName != MapName) return;
            Clear();
        }
        /// <summary>
        /// Returns true only when a retryable failure was recorded. A null or empty reason is
        /// stored as ReasonUnknown, and long reasons are cut to MaxReasonLength.
        /// </summary>
        public bool Fail(string mapName, string reason) {
            if (Phase != MapDownloadPhase.Downloading || mapName != MapName) return false;
            if (!IsRetryable(reason)) {
                Clear();
                return false;
            }
            Phase = MapDownloadPhase.Failed;
            Reason = Truncate(String.IsNullOrEmpty(reason) ? ReasonUnknown : reason);
            _progress = 0f;
            if (Changed != null) Changed();
            return true;
        }
        /// <summary>
        /// Only a failed record can be dismissed; the return value tells whether anything changed.
        /// </summary>
        public bool Dismiss() {
            if (Phase != MapDownloadPhase.Failed) return false;
            Clear();
            return true;
        }
        /// <summary>
        /// Changed is raised only if some field actually held a value, so clearing an idle record
        /// is silent.
        /// </summary>
        public void Clear() {
            var wasActive = Phase != MapDownloadPhase.Idle || MapName != null || Reason != null || Attempt != 0;
            Phase = MapDownloadPhase.Idle;
            MapName = null;
            Reason = null;
            _progress = 0f;
            Attempt = 0;
            if (wasActive && Changed != null) Changed();
        }
        public const int MaxReasonLength = 120;
        public const string ReasonUnknown = "download-failed";
        static string Truncate(string reason) {
            return reason.Length > MaxReasonLength ? reason.Substring(0, MaxReasonLength) : reason;
        }
    }
}
