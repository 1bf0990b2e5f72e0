using Xunit;
using Zalritor.Core.Math;

namespace Zalritor.Tests.CoreMath;

public class UwbBrowserResolutionPolicyTests
{
    [Theory]
    [InlineData(100, -5, 0, 0, 320, 320)]          // window raised to the floor
    [InlineData(1280, 720, 1920, 1080, 1280, 720)] // caps not exceeded: unchanged
    [InlineData(1920, 1080, 1280, 0, 1280, 720)]   // width cap scales both axes
    [InlineData(1920, 1080, 0, 720, 1280, 720)]    // height cap alone
    [InlineData(1920, 1080, 1280, 600, 1067, 600)] // both caps: the smaller scale wins
    [InlineData(4000, 400, 1000, 0, 1000, 320)]    // floor again after scaling, aspect lost
    public void ComputeInternalResolutionClampsUniformlyWithinActiveCaps(int w, int h, int maxW, int maxH, int expW, int expH)
    {
        Assert.Equal((expW, expH), UwbBrowserResolutionPolicy.ComputeInternalResolution(w, h, maxW, maxH));
    }

    [Theory]
    [InlineData("1280", "720", 1280, 720)]
    [InlineData("100", null, 0, 0)]
    public void ReadMaxFromEnvironmentFallsBackToUncapped(string width, string height, int expW, int expH)
    {
        var env = new Dictionary<string, string> { ["UWB_BROWSER_MAX_WIDTH"] = width, ["UWB_BROWSER_MAX_HEIGHT"] = height };
        Assert.Equal((expW, expH), UwbBrowserResolutionPolicy.ReadMaxFromEnvironment(k => env[k]));
        Assert.Throws<ArgumentNullException>(() => UwbBrowserResolutionPolicy.ReadMaxFromEnvironment(null));
    }
}
