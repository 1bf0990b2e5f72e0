/*
 * Outcomes of checking whether a map can be entered or downloaded right now.
 */
namespace Zalritor.MapContent {
    public enum MapAvailabilityStatus {
        Available = 0, UnknownMap = 1, NotInBuild = 2, NotSupportedYet = 3, CatalogPending = 4, NotInCatalog = 5,
    }
}
