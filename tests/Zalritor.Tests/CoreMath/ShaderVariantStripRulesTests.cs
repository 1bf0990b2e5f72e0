using Xunit;
using Zalritor.Core.Math;

namespace Zalritor.Tests.CoreMath;

public class ShaderVariantStripRulesTests
{
    private static readonly ShaderVariantStripRules Rules = new(new[] { "FOG_EXP", "FOG_EXP", "_SHADOWS" });

    [Theory]
    [InlineData(true, "LIGHTMAP_ON", "_SHADOWS")] // one banned keyword is enough
    [InlineData(false, "fog_exp")]                // matching is case-sensitive
    [InlineData(false, null, "LIGHTMAP_ON")]      // null entries are skipped
    public void StripsWhenAnyEnabledKeywordIsBanned(bool strip, params string[] enabled)
    {
        Assert.Equal(strip, Rules.ShouldStrip(enabled));
    }
}
