namespace Zalritor.Net.Nakama
{
    /// <summary>
    /// The player's social profile as FetchProfile returns it; the no-op provider returns an
    /// empty one.
    /// </summary>
    public sealed class SocialProfile
    {
    }
}
