using UnityEngine;
using Xunit;
using Zalritor.Core.Math;

namespace Zalritor.Tests.CoreMath;

[Collection("Engine")]
public class TeamMaterialResolverTests
{
    [Theory]
    [InlineData("blue", true)]
    [InlineData("Blue", false)]
    [InlineData("red", false)]
    [InlineData(null, false)]
    public void OnlyExactBlueGetsTheBlueMaterial(string team, bool blue)
    {
        var blueMat = new Material();
        var redMat = new Material();
        Assert.Same(blue ? blueMat : redMat, TeamMaterialResolver.Resolve(team, blueMat, redMat));
    }

    [Fact]
    public void CanRecolourOnlyALiveMaterial()
    {
        var mat = new Material();
        Assert.True(TeamMaterialResolver.CanRecolour(mat));
        UnityEngine.Object.DestroyImmediate(mat);
        Assert.False(TeamMaterialResolver.CanRecolour(mat));
        Assert.False(TeamMaterialResolver.CanRecolour(null));
    }

    [Theory]
    [InlineData("ColorMe_Hull", true)]
    [InlineData("colorMe_Hull", false)]
    [InlineData("Hull_ColorMe", false)]
    [InlineData(null, false)]
    public void IsColorMeMatchesThePrefixExactly(string name, bool expected)
    {
        Assert.Equal(expected, TeamMaterialResolver.IsColorMe(name));
    }
}
