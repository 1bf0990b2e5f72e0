using Xunit;
using Zalritor.Core.Math;

namespace Zalritor.Tests.CoreMath;

public class XpMathTests
{
    [Theory]
    [InlineData(10, 7, -3)] // killing down the ladder costs the gap
    [InlineData(7, 10, 15)] // killing up earns five times the gap
    [InlineData(5, 5, 0)]
    public void LevelDiffBonusPenalisesDownAndRewardsUp(int killer, int victim, int bonus)
    {
        Assert.Equal(bonus, XpMath.LevelDiffBonus(killer, victim));
    }
}
