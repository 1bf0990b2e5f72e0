namespace Zalritor.UI
{
    /// <summary>The saved photos of an account, as profileMedia.php reports them.</summary>
    public sealed class ProfileMediaFetchResult
    {
        public bool Ok;
        public string AvatarUrl;
        /// <summary>The banner as its owner sees it, including one still under review.</summary>
        public string OwnerBannerUrl;
        public string BannerUrl;
        public bool BannerUnderReview;
    }
}
