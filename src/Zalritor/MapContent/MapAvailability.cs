using System;
namespace Zalritor.MapContent {
    /// <summary>
    /// Judges one map from facts the service gathers: whether the scene is in the build, and for
    /// streamed maps the catalog state and whether the catalog lists the map.
    /// </summary>
    public static class MapAvailability {
        /// <summary>
        /// An absent catalog means this player has no content catalog, so streamed maps are not
        /// supported. A failed catalog counts as pending, because a route loads it again before
        /// downloading.
        /// </summary>
        public static MapAvailabilityStatus Evaluate(string mapName, MapDelivery delivery, bool inBuild, StreamedCatalogState catalogState, bool inCatalog) {
            if (String.IsNullOrEmpty(mapName)) return MapAvailabilityStatus.UnknownMap;
            if (delivery != MapDelivery.Streamed) return inBuild ? MapAvailabilityStatus.Available : MapAvailabilityStatus.NotInBuild;
            switch (catalogState) {
                case StreamedCatalogState.Ready: return inCatalog ? MapAvailabilityStatus.Available : MapAvailabilityStatus.NotInCatalog;
                case StreamedCatalogState.Loading:
                case StreamedCatalogState.Failed: return MapAvailabilityStatus.CatalogPending;
                default: return MapAvailabilityStatus.NotSupportedYet;
            }
        }
        /// <summary>
        /// A map still waiting for its catalog is offered, since entering it waits for the catalog.
        /// </summary>
        public static bool IsOffered(MapAvailabilityStatus status) =>
            status == MapAvailabilityStatus.Available || status == MapAvailabilityStatus.CatalogPending;
    }
}
