/*
 * Builds group names as slug, separator, content, and decides whether a group belongs to a given
 * slug.
 */
using System;
namespace Zalritor.MapContent {
    public static class StreamedGroupScope {
        public const string SharedPrefix = "shared";
        public const char Separator = '.';
        public static string GroupName(string slug, string content) {
            return slug + Separator + content;
        }
        /// <summary>
        /// Only a prefix that differs from both the slug and the shared prefix excludes a group.
        /// With slug a, a.x and shared.x belong and b.x does not; empty inputs, no separator or a
        /// leading separator all count as belonging.
        /// </summary>
        public static bool BelongsTo(string groupName, string slug) {
            if (String.IsNullOrEmpty(groupName) || String.IsNullOrEmpty(slug)) return true;
            var cut = groupName.IndexOf(Separator);
            if (cut <= 0) return true;
            var segment = groupName.Substring(0, cut);
            return String.Equals(segment, slug, StringComparison.Ordinal) || String.Equals(segment, SharedPrefix, StringComparison.Ordinal);
        }
    }
}
