using System;
using System.IO;
using System.Text.Json;
using UnityEngine.StandIn;

namespace Zalritor.Start
{
    /// <summary>
    /// The start: what the engine does for a Unity game. It boots the engine stand-in, registers
    /// the assets and the scenes, loads the first scene ("Lobby") and runs frames until
    /// Application.Quit.
    /// Usage: Player [--data DIR] (DIR holds PlayerPrefs and caches; two games on one machine
    /// need two).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalritor");
            for (var i = 0; i + 1 < args.Length; i++)
                if (args[i] == "--data") data = Path.GetFullPath(args[i + 1]);
            Directory.CreateDirectory(data);
            Boot(data, ServerBaseUrl(Path.Combine(AppContext.BaseDirectory, "servers.json")));
            Engine.Run();
            return 0;
        }

        /// <summary>
        /// Boots the engine with the assets and StreamingAssets shipped in <paramref name="installDir"/>
        /// (default: beside the program) and registers every scene; the first frame loads "Lobby".
        /// </summary>
        public static void Boot(string persistentDataPath, string serverBaseUrl, string installDir = null)
        {
            var dir = installDir ?? AppContext.BaseDirectory;
            Engine.Boot(persistentDataPath, Path.Combine(dir, "StreamingAssets"));
            RebaseContentCatalog(Path.Combine(dir, "StreamingAssets", "aa", "settings.json"), serverBaseUrl);
            GameAssets.Register(Path.Combine(dir, "Assets"), serverBaseUrl);
            GameScenes.Register();
        }

        /// <summary>
        /// Points the shipped Addressables settings (StreamingAssets/aa/settings.json) at the stand-in
        /// servers' content catalog, as the settings' PHP host is: same path, the servers' host and port.
        /// </summary>
        static void RebaseContentCatalog(string settingsFile, string serverBaseUrl)
        {
            if (!File.Exists(settingsFile)) return;
            string url;
            using (var doc = JsonDocument.Parse(File.ReadAllText(settingsFile)))
                url = doc.RootElement.GetProperty("catalogUrl").GetString();
            var rebased = GameAssets.Rebase(url, serverBaseUrl);
            if (rebased != url) File.WriteAllText(settingsFile, JsonSerializer.Serialize(new { catalogUrl = rebased }));
        }

        /// <summary>http://host:port of the stand-in servers, from their settings file; null without one.</summary>
        public static string ServerBaseUrl(string serversJson)
        {
            if (!File.Exists(serversJson)) return null;
            using (var doc = JsonDocument.Parse(File.ReadAllText(serversJson)))
                return "http://" + doc.RootElement.GetProperty("host").GetString() + ":" + doc.RootElement.GetProperty("port").GetInt32();
        }
    }
}
