// Stands in for the PHP backend's deployment settings: the "php" part of servers.json and the key shared with the game's GameSettings.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace StandIn.Servers
{
    /// <summary>
    /// servers.json <c>"php": {gameSettings, roomName, region, newestBuild, updateZip, moderators, news}</c>
    /// beside the program; the AES key and IV, the PHP path parts and the current build come from
    /// the game's settings file that <c>gameSettings</c> names (relative paths are looked up from
    /// the working folder, then from the program's folder and each folder above it).
    /// </summary>
    public sealed class PhpBackendSettings
    {
        public byte[] Key;
        public byte[] Iv;
        /// <summary>Where the PHP files live, e.g. "/g/Zalritor/php/" (always with both slashes).</summary>
        public string PhpPrefix = "/g/php/";
        public string RoomName = "zalritor";
        public string Region = "local";
        public int NewestBuild;
        /// <summary>The update zip served for a newer build; null when none is configured or found.</summary>
        public string UpdateZip;
        public HashSet<string> Moderators = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public string News = "";

        /// <summary>Reads servers.json from the program's folder.</summary>
        public static PhpBackendSettings Load()
        {
            return Load(Path.Combine(AppContext.BaseDirectory, "servers.json"));
        }

        public static PhpBackendSettings Load(string serversJson)
        {
            var s = new PhpBackendSettings();
            string gameSettings = "src/Zalritor/Start/Assets/GameSettings.json";
            if (File.Exists(serversJson))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(serversJson));
                if (doc.RootElement.TryGetProperty("php", out var php))
                {
                    gameSettings = Str(php, "gameSettings") ?? gameSettings;
                    s.RoomName = Str(php, "roomName") ?? s.RoomName;
                    s.Region = Str(php, "region") ?? s.Region;
                    if (php.TryGetProperty("newestBuild", out var nb) && nb.ValueKind == JsonValueKind.Number) s.NewestBuild = nb.GetInt32();
                    string zip = Str(php, "updateZip");
                    if (!string.IsNullOrWhiteSpace(zip)) s.UpdateZip = Find(zip);
                    if (php.TryGetProperty("moderators", out var mods) && mods.ValueKind == JsonValueKind.Array)
                        foreach (var m in mods.EnumerateArray()) s.Moderators.Add(m.GetString());
                    s.News = Str(php, "news") ?? "";
                }
            }
            string settingsFile = Find(gameSettings);
            if (settingsFile == null)
            {
                Console.Error.WriteLine($"[php] game settings '{gameSettings}' not found: the configuration reply cannot be encrypted");
                return s;
            }
            using (var doc = JsonDocument.Parse(File.ReadAllText(settingsFile)))
            {
                var g = doc.RootElement;
                s.Key = Hex(Str(g, "networkConfigKeyHex"));
                s.Iv = Hex(Str(g, "networkConfigIvHex"));
                s.PhpPrefix = PathOf(Str(g, "host"), Str(g, "phpRoot"), Str(g, "title"), Str(g, "phpFolder"));
                if (s.NewestBuild == 0 && int.TryParse(Str(g, "pcVersion"), out int current)) s.NewestBuild = current;
            }
            return s;
        }

        /// <summary>The path part of the game's PHP URL: host path, then root (default "g"), title and folder, empty parts skipped.</summary>
        static string PathOf(string host, string root, string title, string folder)
        {
            string Segment(string v) => (v ?? "").Trim().Trim('/');
            string hostPath = Uri.TryCreate(host ?? "", UriKind.Absolute, out var uri) ? Segment(uri.AbsolutePath) : "";
            if (Segment(root).Length == 0) root = "g";
            var parts = new[] { hostPath, Segment(root), Segment(title), Segment(folder) }.Where(p => p.Length > 0);
            return "/" + string.Concat(parts.Select(p => p + "/"));
        }

        static string Str(JsonElement e, string name)
        {
            return e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }

        /// <summary>Bytes of an even-length hex string; null when it is missing or not hex.</summary>
        static byte[] Hex(string hex)
        {
            if (string.IsNullOrEmpty(hex) || hex.Length % 2 != 0) return null;
            try { return Convert.FromHexString(hex); }
            catch (FormatException) { return null; }
        }

        /// <summary>An absolute path as is; a relative one from the working folder, else from the program's folder upwards.</summary>
        static string Find(string path)
        {
            if (Path.IsPathRooted(path)) return File.Exists(path) ? path : null;
            if (File.Exists(path)) return Path.GetFullPath(path);
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, path);
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }
    }
}
