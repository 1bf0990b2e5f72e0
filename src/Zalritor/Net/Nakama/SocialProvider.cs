namespace Zalritor.Net.Nakama
{
    /// <summary>
    /// The social provider in use. The code carries only the no-op provider, so it is the one
    /// every caller gets.
    /// </summary>
    public static class SocialProvider
    {
        public static ISocialProvider Current { get; } = new NoOpSocialProvider();
    }
}
