/*
 * Derives a short content ID from bundle hashes. Empty entries are dropped, duplicates removed and
 * the rest sorted ordinally, so input order and repeats do not change the result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace Zalritor.MapContent {
    public static class StreamedContentId {
        public const string Prefix = "s1-";
        public static string Compute(IEnumerable<string> bundleHashes) {
            if (bundleHashes == null) return null;
            var hashes = bundleHashes.Where(h => !string.IsNullOrEmpty(h)).Distinct(System.StringComparer.Ordinal).OrderBy(h => h, System.StringComparer.Ordinal).ToArray();
            // With no usable hash, as with null input, there is no ID.
            if (hashes.Length == 0) return null;
            using (var sha = SHA256.Create()) {
                // The newline-joined list is hashed with SHA-256, and the first eight bytes become
                // sixteen lowercase hex digits after the prefix, nineteen characters in all.
                var digest = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", hashes)));
                var sb = new StringBuilder(Prefix.Length + 16).Append(Prefix);
                for (var i = 0; i < 8; i++) sb.Append(digest[i].ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
