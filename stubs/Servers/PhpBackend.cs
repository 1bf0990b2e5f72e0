// Stands in for the game's PHP backend: every *.php endpoint the game calls, under the PHP path its settings build.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn.Servers
{
    /// <summary>
    /// Fields come as a form (POST) or a query (GET); replies are plain text or JSON bodies as the
    /// PHP files give them. The configuration reply, getPhotonAppIDregion.php?v=build, is
    /// <c>base64(AES-ECB-PKCS7("ZALRITOR_RT~&lt;this server&gt;~&lt;room name&gt;"))~region~newestBuild</c>,
    /// followed by <c>~zipUrl~sha256</c> when the newest build is above the caller's and an update
    /// zip is configured (served under updates/). All state lives in memory behind one lock.
    /// </summary>
    public sealed class PhpBackend
    {
        readonly object _gate = new object();
        readonly PhpBackendSettings _settings;
        readonly PhpBackendAccounts _accounts = new PhpBackendAccounts();
        readonly PhpBackendChat _chat;
        readonly PhpBackendMedia _media;

        public PhpBackend() : this(PhpBackendSettings.Load()) { }

        public PhpBackend(PhpBackendSettings settings)
        {
            _settings = settings;
            _chat = new PhpBackendChat(_accounts, settings.Moderators);
            _media = new PhpBackendMedia(_accounts, settings.Moderators);
        }

        public void Map(WebApplication app)
        {
            Handle(app, "getPhotonAppIDregion.php", (f, ctx) => Configuration(f, ctx));
            Handle(app, "playerLogin.php", (f, ctx) => _accounts.Login(f, ClientIp(ctx)));
            Handle(app, "log.php", (f, ctx) => _accounts.Log(f));
            Handle(app, "getRank.php", (f, ctx) => _accounts.Rank(f));
            Handle(app, "getLeaders.php", (f, ctx) => _accounts.Leaders(f));
            Handle(app, "callback.php", (f, ctx) => Callback(f));
            Handle(app, "playerSetCountryCode.php", (f, ctx) => _accounts.SetCountry(f));
            Handle(app, "playerUpdate.php", (f, ctx) => _accounts.Update(f));
            Handle(app, "reportPlayer.php", (f, ctx) => _accounts.Report(f));
            Handle(app, "analyzePlayer.php", (f, ctx) => _accounts.Analyze(f));
            Handle(app, "chat.php", (f, ctx) => _chat.Handle(f));
            Handle(app, "profileMedia.php", (f, ctx) => _media.ProfileMedia(f, BaseUrl(ctx) + _settings.PhpPrefix + "media/"));
            Handle(app, "saveLobbyUiConfig.php", (f, ctx) => _media.SaveLobbyUiConfig(f));
            app.MapGet(_settings.PhpPrefix + "media/{file}", (string file) =>
            {
                lock (_gate)
                    return _media.TryGetFile(file, out var data, out var type) ? Results.Bytes(data, type) : Results.NotFound();
            });
            app.MapGet(_settings.PhpPrefix + "updates/{file}", (string file) =>
                _settings.UpdateZip != null && file == _settings.NewestBuild + ".zip" && File.Exists(_settings.UpdateZip)
                    ? Results.Bytes(File.ReadAllBytes(_settings.UpdateZip), "application/zip")
                    : Results.NotFound());
        }

        void Handle(WebApplication app, string file, Func<Dictionary<string, string>, HttpContext, (int status, string body)> handler)
        {
            app.MapMethods(_settings.PhpPrefix + file, new[] { "GET", "POST" }, (RequestDelegate)(async ctx =>
            {
                var fields = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var q in ctx.Request.Query) fields[q.Key] = q.Value.ToString();
                if (ctx.Request.HasFormContentType)
                    foreach (var p in await ctx.Request.ReadFormAsync()) fields[p.Key] = p.Value.ToString();
                (int status, string body) reply;
                lock (_gate) reply = handler(fields, ctx);
                ctx.Response.StatusCode = reply.status;
                string body = reply.body ?? "";
                ctx.Response.ContentType = body.StartsWith("{") || body.StartsWith("[") ? "application/json; charset=utf-8" : "text/plain; charset=utf-8";
                await ctx.Response.WriteAsync(body);
            }));
        }

        static string BaseUrl(HttpContext ctx) => ctx.Request.Scheme + "://" + ctx.Request.Host.Value;

        static string ClientIp(HttpContext ctx)
        {
            IPAddress ip = ctx.Connection.RemoteIpAddress ?? IPAddress.Loopback;
            return (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString();
        }

        (int, string) Configuration(Dictionary<string, string> f, HttpContext ctx)
        {
            var key = _settings.Key;
            if (key == null || (key.Length != 16 && key.Length != 24 && key.Length != 32))
                return (200, "inform-The server has no network configuration key (networkConfigKeyHex).");
            // The game sets the IV even though ECB ignores it, and AES refuses one that is not a block long.
            if (_settings.Iv == null || _settings.Iv.Length != 16)
                return (200, "inform-The server has no 16-byte network configuration IV (networkConfigIvHex).");
            string roomServer = BaseUrl(ctx);
            string reply = Encrypt("ZALRITOR_RT~" + roomServer + "~" + _settings.RoomName, key) + "~" + _settings.Region + "~" + _settings.NewestBuild;
            int.TryParse(PhpBackendAccounts.Field(f, "v"), out int callerBuild);
            if (_settings.NewestBuild > callerBuild && _settings.UpdateZip != null && File.Exists(_settings.UpdateZip))
            {
                string sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(_settings.UpdateZip))).ToLowerInvariant();
                reply += "~" + roomServer + _settings.PhpPrefix + "updates/" + _settings.NewestBuild + ".zip~" + sha;
            }
            return (200, reply);
        }

        /// <summary>Base64 of the UTF-8 text under AES-ECB with PKCS7 padding (ECB takes no IV).</summary>
        static string Encrypt(string text, byte[] key)
        {
            using var aes = Aes.Create();
            aes.Key = key;
            return Convert.ToBase64String(aes.EncryptEcb(Encoding.UTF8.GetBytes(text), PaddingMode.PKCS7));
        }

        /// <summary>callback.php: callback=getNews gives the configured news and the server's current figures.</summary>
        (int, string) Callback(Dictionary<string, string> f)
        {
            if (PhpBackendAccounts.Field(f, "callback") != "getNews") return (400, "unknownCallback");
            var news = new StringBuilder();
            if (_settings.News.Length > 0) news.Append(_settings.News).Append("\n\n");
            news.Append("Current build: ").Append(_settings.NewestBuild)
                .Append("\nPlayers: ").Append(_accounts.Count)
                .Append("\nIn the lobby now: ").Append(_chat.LobbyCount);
            return (200, news.ToString());
        }
    }
}
