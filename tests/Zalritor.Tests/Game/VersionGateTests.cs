using Xunit;
using Zalritor.Core.Net;

namespace Zalritor.Tests.Game;

public class VersionGateTests
{
    [Fact]
    public void NewerBuildRequiresUpdateWithItsZipAndHash()
    {
        var gate = VersionGate.Evaluate(100, "cfg~eu~102~http://127.0.0.1:9/u.zip~abc123\n");

        Assert.True(gate.UpdateRequired);
        Assert.Equal(102, gate.NewestVersion);
        Assert.Equal("http://127.0.0.1:9/u.zip", gate.DownloadUrl);
        Assert.Equal("abc123", gate.Sha256);
    }

    [Theory]
    [InlineData("cfg~eu~100")]          // same build
    [InlineData("cfg~eu~99~http://x")]  // older build on the server
    [InlineData("cfg~eu")]              // too few fields
    [InlineData("cfg~eu~latest")]       // build is not a number
    [InlineData("")]
    [InlineData(null)]
    public void NoUpdateUnlessTheNewestBuildIsHigher(string body)
    {
        Assert.False(VersionGate.Evaluate(100, body).UpdateRequired);
    }
}
