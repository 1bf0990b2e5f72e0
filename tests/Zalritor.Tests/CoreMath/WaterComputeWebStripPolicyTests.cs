using Xunit;
using Zalritor.Core.Math;

namespace Zalritor.Tests.CoreMath;

public class WaterComputeWebStripPolicyTests
{
    private const string Foam = WaterComputeWebStripPolicy.ShorelineFoamShaderName;

    [Theory]
    [InlineData(Foam, false, true, false)]       // never outside web builds
    [InlineData("", true, true, false)]
    [InlineData("KWS_Ocean", true, true, true)]  // a web build without water strips every water shader
    [InlineData(Foam, true, false, true)]        // with water only the shoreline foam goes
    [InlineData("kws_shorelinefoamparticlescompute", true, false, false)]
    public void StripsAllVariantsOnlyOnWebBuilds(string shader, bool web, bool noWater, bool strip)
    {
        Assert.Equal(strip, WaterComputeWebStripPolicy.StripAllVariants(shader, web, noWater));
    }
}
