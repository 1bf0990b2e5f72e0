/*
 * Describes a map by content name and whether it ships built in or streamed.
 */
namespace Zalritor.MapContent {
    public enum MapDelivery {
        BuiltIn = 0, Streamed = 1,
    }
    public interface IMapContentSource {
        string ContentName { get; }
        MapDelivery Delivery { get; }
    }
}
