namespace Zalritor.Net.Nakama
{
    /// <summary>
    /// The signed-in social account; the provider's Session is null while signed out.
    /// </summary>
    public sealed class SocialSession
    {
        public string UserId;
        public string DisplayName;
    }
}
