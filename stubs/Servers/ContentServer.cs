// Stands in for the game's streamed-content server: the Addressables catalog of streamed map scenes and their bundles.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn.Servers
{
    /// <summary>
    /// <c>GET /content/catalog.json</c> answers a catalog computed on each request from the bundle
    /// files in content/bundles/ beside the program: each file is a bundle, a JSON document
    /// <c>{"scenes":[names]}</c> named after its group (e.g. shared.canyon.json), and each scene it
    /// holds becomes a catalog key depending on it. <c>GET /content/bundles/{file}</c> serves a bundle.
    /// </summary>
    public sealed class ContentServer
    {
        readonly string _bundles = Path.Combine(AppContext.BaseDirectory, "content", "bundles");

        public void Map(WebApplication app)
        {
            app.MapGet("/content/catalog.json", () => Results.Text(BuildCatalog(), "application/json"));
            app.MapGet("/content/bundles/{file}", (string file) =>
            {
                var path = Path.Combine(_bundles, Path.GetFileName(file));
                return File.Exists(path) ? Results.Bytes(File.ReadAllBytes(path), "application/octet-stream") : Results.NotFound();
            });
        }

        string BuildCatalog()
        {
            var bundles = new List<object>();
            var scenes = new List<object>();
            var files = Directory.Exists(_bundles) ? Directory.GetFiles(_bundles, "*.json") : new string[0];
            foreach (var file in files.OrderBy(f => f, StringComparer.Ordinal))
            {
                var bytes = File.ReadAllBytes(file);
                var name = Path.GetFileNameWithoutExtension(file);
                bundles.Add(new
                {
                    name,
                    url = "bundles/" + Path.GetFileName(file),
                    hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                    size = bytes.LongLength,
                });
                using var doc = JsonDocument.Parse(bytes);
                foreach (var scene in doc.RootElement.GetProperty("scenes").EnumerateArray())
                    scenes.Add(new { key = scene.GetString(), bundles = new[] { name } });
            }
            return JsonSerializer.Serialize(new { bundles, scenes });
        }
    }
}
