namespace Zalritor.UI
{
    /// <summary>profileMedia.php's answer to an upload.</summary>
    public sealed class ProfileMediaPostResult
    {
        public bool Ok;
        public string Error;
        public string Url;
        public bool UnderReview;
    }
}
