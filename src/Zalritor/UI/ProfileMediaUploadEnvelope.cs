namespace Zalritor.UI
{
    /// <summary>A checked, signed avatar or banner upload, ready for profileMedia.php.</summary>
    public sealed class ProfileMediaUploadEnvelope
    {
        public ProfileMediaKind Kind;
        public string Login;
        public string Filename;
        public string ContentType;
        public string Base64;
        public long Timestamp;
        public string Nonce;
        /// <summary>HMAC-SHA256 hex of "profile-media|kind|login|sha256(image)|nonce|ts" under the score key.</summary>
        public string Signature;
    }
}
