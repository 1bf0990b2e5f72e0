/*
 * Checks the track-scrolling helpers: the reference wheel is count / 2 (6 gives 3, 5 gives 2), the
 * albedo property is _BaseMap before _MainTex and null without either or without a material, and
 * Apply offsets the bump map only when there is an albedo to offset with it.
 */
using UnityEngine;
using Xunit;
using Zalritor.Core.Math;

namespace Zalritor.Tests.CoreMath;

public class TrackScrollOffsetTests
{
    /// <summary>
    /// Builds a material that has exactly the listed texture properties.
    /// </summary>
    private static Material With(params string[] properties)
    {
        var m = new Material();
        foreach (var p in properties) m.AddProperty(p);
        return m;
    }

    [Fact]
    public void OffsetFollowsTheMiddleWheel()
    {
        Assert.Equal(3, TrackScrollOffset.ReferenceWheelIndex(6));
        Assert.Equal(2, TrackScrollOffset.ReferenceWheelIndex(5));
        Assert.Equal(1f, TrackScrollOffset.Compute(500f, 2f), 5);
    }

    [Theory]
    [InlineData("_BaseMap,_MainTex", "_BaseMap")]
    [InlineData("_MainTex", "_MainTex")]
    [InlineData("_BumpMap", null)]
    public void AlbedoPrefersUrpThenBuiltin(string properties, string expected)
    {
        Assert.Equal(expected, TrackScrollOffset.ResolveAlbedoProperty(With(properties.Split(','))));
        Assert.Null(TrackScrollOffset.ResolveAlbedoProperty(null));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ApplyScrollsBumpMapOnlyAlongsideAnAlbedo(bool hasAlbedo)
    {
        var m = hasAlbedo ? With("_MainTex", "_BumpMap") : With("_BumpMap");
        var offset = new Vector2(0.25f, 0f);

        TrackScrollOffset.Apply(m, offset);

        var expected = hasAlbedo ? offset : default;
        Assert.Equal(expected.x, m.GetTextureOffset("_BumpMap").x);
        Assert.Equal(expected.x, m.GetTextureOffset("_MainTex").x);
    }
}
