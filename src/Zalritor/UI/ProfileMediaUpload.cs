using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Zalritor.UI
{
    /// <summary>
    /// Avatar and banner photos kept by profileMedia.php. Requests are signed with the account's
    /// score key: fetch signs "profile-media-fetch|login|ts", upload signs
    /// "profile-media|kind|login|sha256(image)|nonce|ts". Replies are JSON objects.
    /// </summary>
    public static class ProfileMediaUpload
    {
        /// <summary>
        /// Limits apply to decoded bytes: 512 * 1024 = 524288 for avatars and 2 * 1024 * 1024 =
        /// 2097152 for banners.
        /// </summary>
        public const int MaxAvatarBytes = 512 * 1024;
        public const int MaxBannerBytes = 2 * 1024 * 1024;

        /// <summary>Only a logged-in registered account (never a guest or an IP login) has saved photos.</summary>
        public static bool CanHydrate(bool logged, bool isGuest, string login)
        {
            // A login that looks like an IP address is treated as an IP login with no saved
            // photos.
            return logged && !isGuest && !string.IsNullOrWhiteSpace(login) && !GuestNickname.LooksLikeIp(login);
        }

        /// <summary>Fetches the account's photos; done gets null when no signed request could be made or sent.</summary>
        public static IEnumerator Fetch(string endpoint, string login, Action<ProfileMediaFetchResult> done, string key, int keyExp)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (string.IsNullOrEmpty(key) || keyExp <= now || string.IsNullOrEmpty(login))
            {
                done?.Invoke(null);
                yield break;
            }
            // Invariant culture keeps the signed text and the sent field identical on any locale.
            var ts = now.ToString(CultureInfo.InvariantCulture);
            var form = new WWWForm();
            form.AddField("action", "fetch");
            form.AddField("login", login);
            form.AddField("ts", ts);
            // The signature covers both login and ts, which are also sent as plain fields.
            form.AddField("sig", HmacSha256Hex(key, "profile-media-fetch|" + login + "|" + ts));
            using (var request = UnityWebRequest.Post(endpoint, form))
            {
                yield return request.SendWebRequest();
                // A transport failure and an unparseable reply both end in null.
                var reply = request.result == UnityWebRequest.Result.Success ? ParseReply(request.downloadHandler.text) : null;
                if (reply == null)
                {
                    done?.Invoke(null);
                    yield break;
                }
                done?.Invoke(new ProfileMediaFetchResult
                {
                    Ok = reply.GetBool("ok") ?? false,
                    AvatarUrl = reply.GetString("avatarUrl"),
                    OwnerBannerUrl = reply.GetString("ownerBannerUrl"),
                    BannerUrl = reply.GetString("bannerUrl"),
                    BannerUnderReview = reply.GetBool("bannerUnderReview") ?? false,
                });
            }
        }

        /// <summary>
        /// Checks a picked image and signs it. Refused (false, with the message to show): guests
        /// and unregistered accounts, an expired session, no image, a type other than PNG, JPEG
        /// or WebP (taken from the file name when no type is given), unreadable base64, and images
        /// over the kind's size limit.
        /// </summary>
        public static bool TryCreate(ProfileMediaKind kind, string login, string key, int keyExp, bool guestOrUnregistered,
            string filename, string contentType, string base64, long now,
            out ProfileMediaUploadEnvelope envelope, out string error)
        {
            envelope = null;
            if (guestOrUnregistered || string.IsNullOrWhiteSpace(login))
            {
                error = "Sign in with a registered account to change your photos.";
                return false;
            }
            // A key expiring exactly at now already counts as expired.
            if (string.IsNullOrEmpty(key) || keyExp <= now)
            {
                error = "Your login session has expired. Please re-login.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(base64))
            {
                error = "No image was selected.";
                return false;
            }
            var type = NormalizeType(contentType, filename);
            if (type == null)
            {
                error = "Use a PNG, JPEG or WebP image.";
                return false;
            }
            byte[] image;
            try
            {
                // Trimmed here and again in the envelope, so the bytes that were checked and
                // hashed are the ones sent.
                image = Convert.FromBase64String(base64.Trim());
            }
            catch (FormatException)
            {
                error = "That image could not be read.";
                return false;
            }
            // Every kind other than Avatar gets the banner limit.
            var limit = kind == ProfileMediaKind.Avatar ? MaxAvatarBytes : MaxBannerBytes;
            // A string that decodes to zero bytes is reported as unreadable, not as too large.
            if (image.Length == 0 || image.Length > limit)
            {
                // The message shows whole KB, for example 2097152 / 1024 = 2048 KB for a banner.
                error = image.Length == 0 ? "That image could not be read." : "That image is too large (max " + (limit / 1024) + " KB).";
                return false;
            }
            string digest;
            using (var sha = SHA256.Create())
            {
                // The digest covers the decoded image bytes, not the base64 text, so the server
                // must hash after decoding.
                digest = Hex(sha.ComputeHash(image));
            }
            var kindName = kind == ProfileMediaKind.Avatar ? "avatar" : "banner";
            // A fresh nonce for each envelope; "N" gives 32 hex digits with no hyphens.
            var nonce = Guid.NewGuid().ToString("N");
            var ts = now.ToString(CultureInfo.InvariantCulture);
            envelope = new ProfileMediaUploadEnvelope
            {
                Kind = kind,
                Login = login,
                Filename = string.IsNullOrWhiteSpace(filename) ? kindName : Path.GetFileName(filename.Trim()),
                ContentType = type,
                Base64 = base64.Trim(),
                Timestamp = now,
                Nonce = nonce,
                Signature = HmacSha256Hex(key, "profile-media|" + kindName + "|" + login + "|" + digest + "|" + nonce + "|" + ts),
            };
            error = null;
            return true;
        }

        /// <summary>Uploads a checked image; done always gets a result (Ok false with a message on failure).</summary>
        public static IEnumerator Post(string endpoint, ProfileMediaUploadEnvelope envelope, Action<ProfileMediaPostResult> done)
        {
            var form = new WWWForm();
            form.AddField("action", "upload");
            // Must produce the same kind name that TryCreate signed.
            form.AddField("kind", envelope.Kind == ProfileMediaKind.Avatar ? "avatar" : "banner");
            form.AddField("login", envelope.Login);
            form.AddField("filename", envelope.Filename);
            form.AddField("contentType", envelope.ContentType);
            form.AddField("data", envelope.Base64);
            // Same invariant formatting as the signed ts, so the digits match.
            form.AddField("ts", envelope.Timestamp.ToString(CultureInfo.InvariantCulture));
            form.AddField("nonce", envelope.Nonce);
            form.AddField("sig", envelope.Signature);
            using (var request = UnityWebRequest.Post(endpoint, form))
            {
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    done?.Invoke(new ProfileMediaPostResult { Ok = false, Error = "Upload failed: " + (request.error ?? "no answer") });
                    yield break;
                }
                var reply = ParseReply(request.downloadHandler.text);
                if (reply == null)
                {
                    done?.Invoke(new ProfileMediaPostResult { Ok = false, Error = "Upload failed: unexpected answer." });
                    yield break;
                }
                var ok = reply.GetBool("ok") ?? false;
                done?.Invoke(new ProfileMediaPostResult
                {
                    Ok = ok,
                    Error = ok ? null : (reply.GetString("error") ?? "Upload failed."),
                    Url = reply.GetString("url"),
                    UnderReview = reply.GetBool("underReview") ?? false,
                });
            }
        }

        /// <summary>Lower-case hex HMAC-SHA256 of the UTF-8 message under the UTF-8 key.</summary>
        public static string HmacSha256Hex(string key, string message)
        {
            // A null key or message is signed as empty.
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key ?? "")))
            {
                return Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes(message ?? "")));
            }
        }

        private static string Hex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            // Two lower-case hex digits per byte; a 32-byte hash gives 64 characters.
            foreach (var b in bytes) { sb.Append(b.ToString("x2")); }
            return sb.ToString();
        }

        private static string NormalizeType(string contentType, string filename)
        {
            // A given content type wins over the file extension, even if the two disagree.
            var type = (contentType ?? "").Trim().ToLowerInvariant();
            if (type.Length == 0)
            {
                // The extension is used only when no type is given; an unknown extension leaves
                // the type empty and it is refused.
                switch (Path.GetExtension(filename ?? "").ToLowerInvariant())
                {
                    case ".png": type = "image/png"; break;
                    case ".jpg":
                    case ".jpeg": type = "image/jpeg"; break;
                    case ".webp": type = "image/webp"; break;
                }
            }
            // The image/jpg alias is treated as image/jpeg.
            if (type == "image/jpg") { type = "image/jpeg"; }
            return type == "image/png" || type == "image/jpeg" || type == "image/webp" ? type : null;
        }

        private static SimpleJson ParseReply(string text)
        {
            try
            {
                return SimpleJson.Parse(text);
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
