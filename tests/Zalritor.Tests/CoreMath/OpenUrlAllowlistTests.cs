/*
 * Checks that IsAllowed accepts only http or https links whose host is a listed domain or a
 * subdomain of one, using the default list or a given list.
 */
using Xunit;
using Zalritor.Core.Math;

namespace Zalritor.Tests.CoreMath;

public class OpenUrlAllowlistTests
{
    [Theory]
    [InlineData("https://discord.gg/invite", true)]
    [InlineData("  HTTP://www.YouTube.com/watch  ", true)] // trimmed, scheme and host ignore case, subdomain passes
    [InlineData("https://evilx.com/", false)]             // a suffix must follow a dot
    [InlineData("ftp://discord.gg/file", false)]
    [InlineData("https://", false)]
    public void DefaultListAllowsOnlyHttpLinksToListedHosts(string url, bool allowed)
    {
        Assert.Equal(allowed, OpenUrlAllowlist.IsAllowed(url));
    }

    [Fact]
    public void GivenListReplacesDefaultsAndEmptyListAllowsNothing()
    {
        // A given list replaces the defaults entirely, and an empty list refuses every link.
        Assert.True(OpenUrlAllowlist.IsAllowed("https://shop.game.test/", new[] { "game.test" }));
        Assert.False(OpenUrlAllowlist.IsAllowed("https://discord.gg/", new[] { "game.test" }));
        Assert.False(OpenUrlAllowlist.IsAllowed("https://discord.gg/", new string[0]));
    }
}
