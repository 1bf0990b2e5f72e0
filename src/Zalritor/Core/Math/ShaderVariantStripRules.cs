/*
 * Decides whether a shader variant should be stripped: it is stripped when any of its enabled
 * keywords appears in a case-sensitive set of banned keywords fixed at construction.
 */
namespace Zalritor.Core.Math
{
    using System;
    using System.Collections.Generic;

    public sealed class ShaderVariantStripRules
    {
        private readonly HashSet<string> _bannedKeywords;

        public ShaderVariantStripRules(IEnumerable<string> bannedKeywords)
        {
            if (bannedKeywords == null) throw new ArgumentNullException(nameof(bannedKeywords));
            _bannedKeywords = new HashSet<string>(bannedKeywords, StringComparer.Ordinal);
        }

        public int BannedKeywordCount => _bannedKeywords.Count;

        public bool ShouldStrip(IEnumerable<string> enabledKeywords)
        {
            // A null list strips nothing, and null entries in the list are skipped.
            if (enabledKeywords == null) return false;
            foreach (var k in enabledKeywords)
            {
                if (k != null && _bannedKeywords.Contains(k))
                    return true;
            }
            return false;
        }
    }
}
