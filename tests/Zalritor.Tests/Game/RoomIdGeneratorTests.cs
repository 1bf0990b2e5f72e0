using System.Collections.Generic;
using Xunit;

namespace Zalritor.Tests.Game;

[Collection("Engine")]
public class RoomIdGeneratorTests
{
    [Theory]
    [InlineData(42, 42)]
    [InlineData(42L, 42)]
    [InlineData(42.0, 42)]
    [InlineData(" 42 ", 42)]
    [InlineData(42.5, null)]
    [InlineData("4x", null)]
    [InlineData(0, null)]
    [InlineData(-3, null)]
    [InlineData(null, null)]
    public void CoerceDisplayIdAcceptsOnlyPositiveWholeNumbers(object value, int? expected)
    {
        Assert.Equal(expected, RoomIdGenerator.CoerceDisplayId(value));
    }

    [Fact]
    public void PickDisplayIdAvoidsIdsInUse()
    {
        var known = new HashSet<int>();
        for (int id = RoomIdGenerator.MinDisplayId; id <= RoomIdGenerator.MaxDisplayId; id++)
        {
            if (id != 500) known.Add(id);
        }
        Assert.Equal(500, RoomIdGenerator.PickDisplayId(known));

        known.Add(500);
        known.Add(1200);
        Assert.Equal(1201, RoomIdGenerator.PickDisplayId(known));
    }

    [Theory]
    [InlineData("Bayou", "Farm", "Bayou", true)]
    [InlineData("Bayou", "Bayou", "Bayou", false)]
    [InlineData("Bayou", "", "Bayou", false)]
    [InlineData(null, "Farm", "Farm", false)]
    public void ListedMapWinsOverTheRequestedOne(string listed, string requested, string expected, bool setAside)
    {
        Assert.Equal(expected, RoomIdGenerator.ResolveAuthoritativeMap(listed, requested, out bool used));
        Assert.Equal(setAside, used);
    }
}
