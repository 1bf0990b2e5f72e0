/*
 * Pure helpers deciding what to prefetch before entering a map and how a download retry should
 * proceed.
 */
using System;
namespace Zalritor.MapContent {
    public enum MapRetryPlan {
        PrefetchOnly = 0, ResumeEntry = 1,
    }
    public static class MapEntryGate {
        /// <summary>
        /// Prefetches the chosen map only when it is streamed, named and not the scene already
        /// being entered; entering A with A chosen gives null.
        /// </summary>
        public static string PrefetchTarget(string entryScene, string chosenMapName, MapDelivery chosenDelivery) {
            if (chosenDelivery != MapDelivery.Streamed || String.IsNullOrEmpty(chosenMapName)) return null;
            return String.Equals(entryScene, chosenMapName, StringComparison.Ordinal) ? null : chosenMapName;
        }
        /// <summary>
        /// A recorded pending entry scene means a retry should continue entering; otherwise the
        /// retry only downloads.
        /// </summary>
        public static MapRetryPlan PlanRetry(string pendingEntryScene) {
            return !String.IsNullOrEmpty(pendingEntryScene) ? MapRetryPlan.ResumeEntry : MapRetryPlan.PrefetchOnly;
        }
    }
}
