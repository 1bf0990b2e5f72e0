/*
 * Decides whether the local client can join or list a room by comparing network version and
 * streamed content ID, and reads those values out of loosely typed objects.
 */
using System;

namespace Zalritor.MapContent {
    public enum ContentCompatResult {
        Compatible = 0,
        NetVersionMismatch = 1,
        ContentIdMismatch = 2,
    }
    public static class MapContentCompat {
        public const int HiddenRoomNetVersion = 999999;

        /// <summary>
        /// Version is checked first. A missing room version or the hidden marker skips that check,
        /// so room 5 against local 6 is a version mismatch even when the IDs agree. IDs are
        /// compared ordinally, and only when both are known.
        /// </summary>
        public static ContentCompatResult Check(int? roomNetVersion, int localNetVersion, string roomContentId, string localContentId) {
            if (roomNetVersion.HasValue && roomNetVersion.Value != HiddenRoomNetVersion && roomNetVersion.Value != localNetVersion) return ContentCompatResult.NetVersionMismatch;
            if (!String.IsNullOrEmpty(roomContentId) && !String.IsNullOrEmpty(localContentId) && !String.Equals(roomContentId, localContentId, StringComparison.Ordinal)) return ContentCompatResult.ContentIdMismatch;
            return ContentCompatResult.Compatible;
        }
        /// <summary>
        /// A room stays listed when its ID or the local ID is unknown; otherwise only an exact
        /// ordinal match is listed.
        /// </summary>
        public static bool IsRoomListable(string roomContentId, string localContentId) {
            if (String.IsNullOrEmpty(roomContentId) || String.IsNullOrEmpty(localContentId)) return true;
            return String.Equals(roomContentId, localContentId, StringComparison.Ordinal);
        }
        public static string MismatchMessage(string mapName) {
            var map = String.IsNullOrEmpty(mapName) ? "this map" : mapName;
            return "This room runs a different version of " + map;
        }
        /// <summary>
        /// Accepts int, long, short and byte, and accepts double only when it is whole and in int
        /// range. For example, 3.0 gives 3, while 3.5, NaN and a long beyond int range give false.
        /// Any other type gives false with result 0.
        /// </summary>
        public static bool TryReadInt(object value, out int result) {
            result = 0;
            if (value == null) return false;
            switch (value) {
                case int i: result = i; return true;
                case long l:
                    if (l < Int32.MinValue || l > Int32.MaxValue) return false;
                    result = (int)l; return true;
                case short s: result = s; return true;
                case byte b: result = b; return true;
                case double d:
                    if (d < Int32.MinValue || d > Int32.MaxValue || d != Math.Floor(d)) return false;
                    result = (int)d; return true;
                default: return false;
            }
        }
        /// <summary>
        /// Non-string values and empty strings both become null, which the checks above treat as an
        /// unknown ID.
        /// </summary>
        public static string ReadContentId(object value) {
            var id = value as string;
            return String.IsNullOrEmpty(id) ? null : id;
        }
    }
}
