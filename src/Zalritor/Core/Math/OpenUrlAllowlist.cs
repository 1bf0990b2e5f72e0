/*
 * Decides whether a URL may be opened by checking that it is an absolute http or https address
 * whose host matches one of a set of domain suffixes, ignoring case. Callers may pass their own
 * suffix list; a null list falls back to the built-in defaults.
 */
namespace Zalritor.Core.Math
{
    using System;

    public static class OpenUrlAllowlist
    {
        public static readonly string[] DefaultHostSuffixes =
        {
            "studio-games.example",
            "publisher.example",
            "discord.gg",
            "discord.com",
            "facebook.com",
            "twitter.com",
            "x.com",
            "instagram.com",
            "youtube.com",
            "tiktok.com",
            "twitch.tv",
            "steampowered.com",
            "crazygames.com",
        };

        public static bool IsAllowed(string url, string[] hostSuffixes = null)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            url = url.Trim();
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return false;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
            var host = uri.Host;
            if (string.IsNullOrEmpty(host)) return false;
            var suffixes = hostSuffixes ?? DefaultHostSuffixes;
            foreach (var suffix in suffixes)
                if (host.Equals(suffix, StringComparison.OrdinalIgnoreCase) ||
                    host.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
    }
}
