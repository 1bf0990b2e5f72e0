/*
 * Checks that Resolve picks the blue material only for the exact string "blue" and that IsColorMe
 * matches its prefix case-sensitively, returning false for null.
 */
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
    public void OnlyExactBlueGetsTheBlueMaterial(string team, bool blue)
    {
        // Two separate materials let Assert.Same tell which one came back.
        var blueMat = new Material();
        var redMat = new Material();
        Assert.Same(blue ? blueMat : redMat, TeamMaterialResolver.Resolve(team, blueMat, redMat));
    }

    [Theory]
    [InlineData("ColorMe_Hull", true)]
    [InlineData("colorMe_Hull", false)]
    [InlineData(null, false)]
    public void IsColorMeMatchesThePrefixExactly(string name, bool expected)
    {
        Assert.Equal(expected, TeamMaterialResolver.IsColorMe(name));
    }
}
