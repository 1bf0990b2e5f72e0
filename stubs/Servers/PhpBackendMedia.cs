// Stands in for the PHP backend's profileMedia.php and saveLobbyUiConfig.php: signed photo uploads and the moderators' lobby settings, in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIn.Servers
{
    /// <summary>
    /// Requests are signed (lower-case hex HMAC-SHA256) with the score key the account got at
    /// login, over the texts the game signs; a timestamp more than ten minutes off or a nonce seen
    /// before is refused. Photos are served back under media/. Callers hold the backend's lock.
    /// </summary>
    public sealed class PhpBackendMedia
    {
        sealed class Photos
        {
            public string Avatar, Banner, PendingBanner;
        }

        public const int MaxAvatarBytes = 512 * 1024;
        public const int MaxBannerBytes = 2 * 1024 * 1024;
        const long MaxClockSkew = 600;

        readonly PhpBackendAccounts _accounts;
        readonly HashSet<string> _moderators;
        readonly Dictionary<string, Photos> _photos = new Dictionary<string, Photos>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, (byte[] data, string type)> _files = new Dictionary<string, (byte[], string)>();
        readonly HashSet<string> _nonces = new HashSet<string>();
        int _nextFile;

        /// <summary>The lobby settings a moderator saved last, as JSON text; null before any.</summary>
        public string LobbyUiConfig { get; private set; }

        public PhpBackendMedia(PhpBackendAccounts accounts, HashSet<string> moderators)
        {
            _accounts = accounts;
            _moderators = moderators;
        }

        static string Field(Dictionary<string, string> f, string name) => PhpBackendAccounts.Field(f, name);

        static (int, string) Fail(int status, string error) => (status, new JsonObject { ["ok"] = false, ["error"] = error }.ToJsonString());

        /// <summary>
        /// profileMedia.php. action=fetch (login, ts, sig over "profile-media-fetch|login|ts") gives
        /// {ok, avatarUrl, ownerBannerUrl, bannerUrl, bannerUnderReview}; action=upload (kind,
        /// login, filename, contentType, data base64, ts, nonce, sig over
        /// "profile-media|kind|login|sha256(image)|nonce|ts") gives {ok, url, underReview}. An avatar
        /// shows at once; a banner waits for review unless a moderator uploads it.
        /// </summary>
        public (int, string) ProfileMedia(Dictionary<string, string> f, string mediaBaseUrl)
        {
            string login = Field(f, "login"), ts = Field(f, "ts");
            var a = _accounts.Find(login);
            if (a == null || a.Banned || a.Guest) return Fail(403, "No such account.");
            if (!_photos.TryGetValue(a.Login, out var photos)) _photos[a.Login] = photos = new Photos();
            string Url(string file) => file == null ? null : mediaBaseUrl + file;
            switch (Field(f, "action"))
            {
                case "fetch":
                    if (!Signed(a, ts, null, "profile-media-fetch|" + login + "|" + ts, Field(f, "sig"))) return Fail(403, "Bad signature.");
                    return (200, new JsonObject
                    {
                        ["ok"] = true,
                        ["avatarUrl"] = Url(photos.Avatar),
                        ["ownerBannerUrl"] = Url(photos.PendingBanner ?? photos.Banner),
                        ["bannerUrl"] = Url(photos.Banner),
                        ["bannerUnderReview"] = photos.PendingBanner != null,
                    }.ToJsonString());
                case "upload":
                    string kind = Field(f, "kind"), type = Field(f, "contentType"), nonce = Field(f, "nonce");
                    if (kind != "avatar" && kind != "banner") return Fail(400, "Unknown photo kind.");
                    if (type != "image/png" && type != "image/jpeg" && type != "image/webp") return Fail(400, "Use a PNG, JPEG or WebP image.");
                    byte[] image;
                    try { image = Convert.FromBase64String(Field(f, "data")); }
                    catch (FormatException) { return Fail(400, "That image could not be read."); }
                    int limit = kind == "avatar" ? MaxAvatarBytes : MaxBannerBytes;
                    if (image.Length == 0 || image.Length > limit) return Fail(400, "That image is empty or too large.");
                    string digest = Convert.ToHexString(SHA256.HashData(image)).ToLowerInvariant();
                    if (!Signed(a, ts, nonce, "profile-media|" + kind + "|" + login + "|" + digest + "|" + nonce + "|" + ts, Field(f, "sig")))
                        return Fail(403, "Bad signature.");
                    string file = (++_nextFile).ToString(CultureInfo.InvariantCulture) + (type == "image/png" ? ".png" : type == "image/jpeg" ? ".jpg" : ".webp");
                    _files[file] = (image, type);
                    bool review = false;
                    if (kind == "avatar") photos.Avatar = file;
                    else if (_moderators.Contains(a.Login)) { photos.Banner = file; photos.PendingBanner = null; }
                    else { photos.PendingBanner = file; review = true; }
                    return (200, new JsonObject { ["ok"] = true, ["url"] = Url(file), ["underReview"] = review }.ToJsonString());
                default:
                    return Fail(400, "Unknown action.");
            }
        }

        /// <summary>An uploaded photo by its file name under media/.</summary>
        public bool TryGetFile(string file, out byte[] data, out string type)
        {
            bool found = _files.TryGetValue(file, out var entry);
            data = entry.data;
            type = entry.type;
            return found;
        }

        /// <summary>
        /// saveLobbyUiConfig.php: login, json, ts, nonce, sig over
        /// "lobby-ui-config|login|sha256(json)|nonce|ts". Moderators only; json must be JSON.
        /// </summary>
        public (int, string) SaveLobbyUiConfig(Dictionary<string, string> f)
        {
            string login = Field(f, "login"), json = Field(f, "json"), ts = Field(f, "ts"), nonce = Field(f, "nonce");
            var a = _accounts.Find(login);
            if (a == null || a.Banned || !_moderators.Contains(a.Login)) return Fail(403, "Moderators only.");
            string digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
            if (!Signed(a, ts, nonce, "lobby-ui-config|" + login + "|" + digest + "|" + nonce + "|" + ts, Field(f, "sig")))
                return Fail(403, "Bad signature.");
            try { JsonDocument.Parse(json).Dispose(); }
            catch (JsonException) { return Fail(400, "The settings are not JSON."); }
            LobbyUiConfig = json;
            return (200, new JsonObject { ["ok"] = true }.ToJsonString());
        }

        /// <summary>The signature matches under the account's unexpired score key, ts is near now, and the nonce (if any) is new.</summary>
        bool Signed(PhpBackendAccounts.Account a, string ts, string nonce, string message, string sig)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (string.IsNullOrEmpty(a.ScoreKey) || a.ScoreKeyExp <= now) return false;
            if (!long.TryParse(ts, NumberStyles.Integer, CultureInfo.InvariantCulture, out long t) || Math.Abs(now - t) > MaxClockSkew) return false;
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(a.ScoreKey));
            string expected = Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(message))).ToLowerInvariant();
            if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(sig ?? ""))) return false;
            return nonce == null || (nonce.Length > 0 && _nonces.Add(nonce));
        }
    }
}
