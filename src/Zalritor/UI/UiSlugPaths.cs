using System.IO;

namespace Zalritor.UI
{
    /// <summary>
    /// Names derived from a game's UI slug (GameSettings.uiSlug, e.g. "tank-off"): the lobby
    /// bridge's session id, the desktop UI bundle folder under StreamingAssets, and the game key
    /// the chat backend files messages under.
    /// </summary>
    public sealed class UiSlugPaths
    {
        public const string DefaultSlug = "tank-off";

        /// <summary>Lobby frames carry "&lt;key&gt;-lobby", beside the game's "tankoff-game" and "tankoff-garage".</summary>
        public string SessionId { get; }

        /// <summary>Relative to StreamingAssets: "ui/&lt;slug&gt;".</summary>
        public string DesktopUiFolder { get; }

        /// <summary>The slug without separators: "tank-off" gives "tankoff".</summary>
        public string GameKey { get; }

        private UiSlugPaths(string slug)
        {
            GameKey = slug.Replace("-", "").Replace("_", "");
            SessionId = GameKey + "-lobby";
            DesktopUiFolder = Path.Combine("ui", slug);
        }

        /// <summary>A blank slug resolves as the default one; slugs are compared in lower case.</summary>
        public static UiSlugPaths Resolve(string slug)
        {
            slug = string.IsNullOrWhiteSpace(slug) ? DefaultSlug : slug.Trim().ToLowerInvariant();
            return new UiSlugPaths(slug);
        }
    }
}
