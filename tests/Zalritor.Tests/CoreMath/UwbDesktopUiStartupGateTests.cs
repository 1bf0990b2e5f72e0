/*
 * Checks that TryArm succeeds once until MarkRetryable reopens the gate, and that MarkStarted or
 * MarkFatal closes it for good.
 */
using Xunit;
using Zalritor.Core.Math;

namespace Zalritor.Tests.CoreMath;

public class UwbDesktopUiStartupGateTests
{
    [Fact]
    public void ArmsOnceAtATimeAndAgainOnlyAfterARetryableFailure()
    {
        var gate = new UwbDesktopUiStartupGate();
        Assert.True(gate.TryArm());
        Assert.False(gate.TryArm());
        gate.MarkRetryable();
        Assert.True(gate.TryArm());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void StartedOrFatalNeverArmsAgain(bool started)
    {
        var gate = new UwbDesktopUiStartupGate();
        gate.TryArm();
        if (started) gate.MarkStarted(); else gate.MarkFatal();
        gate.MarkRetryable();
        Assert.False(gate.TryArm());
    }
}
