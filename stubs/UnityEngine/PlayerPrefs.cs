// Stand-in for Unity's PlayerPrefs: typed key/value preferences kept in a JSON file under Application.persistentDataPath.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        sealed class Store
        {
            public Dictionary<string, int> ints { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, float> floats { get; set; } = new Dictionary<string, float>();
            public Dictionary<string, string> strings { get; set; } = new Dictionary<string, string>();
        }

        /// <summary>
        /// Every read and write takes this lock, so the stub accepts calls from any thread, whereas
        /// Unity's PlayerPrefs throws when called off the main thread.
        /// </summary>
        static readonly object gate = new object();
        static Store store;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        /// <summary>Forgets the cached values; the next access reads the file again.</summary>
        internal static void Reset()
        {
            lock (gate) store = null;
        }

        static Store Data
        {
            get
            {
                if (store != null) return store;
                try
                {
                    store = File.Exists(FilePath) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath)) ?? new Store() : new Store();
                }
                catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException)
                {
                    Debug.LogWarning("PlayerPrefs: could not read " + FilePath + ": " + ex.Message);
                    store = new Store();
                }
                return store;
            }
        }

        static void Remove(Store s, string key)
        {
            s.ints.Remove(key);
            s.floats.Remove(key);
            s.strings.Remove(key);
        }

        public static void SetInt(string key, int value) { lock (gate) { var s = Data; Remove(s, key); s.ints[key] = value; } }
        public static void SetFloat(string key, float value) { lock (gate) { var s = Data; Remove(s, key); s.floats[key] = value; } }
        public static void SetString(string key, string value) { lock (gate) { var s = Data; Remove(s, key); s.strings[key] = value ?? ""; } }

        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) { lock (gate) return Data.ints.TryGetValue(key, out var v) ? v : defaultValue; }
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) { lock (gate) return Data.floats.TryGetValue(key, out var v) ? v : defaultValue; }
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) { lock (gate) return Data.strings.TryGetValue(key, out var v) ? v : defaultValue; }

        public static bool HasKey(string key)
        {
            lock (gate)
            {
                var s = Data;
                return s.ints.ContainsKey(key) || s.floats.ContainsKey(key) || s.strings.ContainsKey(key);
            }
        }

        public static void DeleteKey(string key) { lock (gate) Remove(Data, key); }
        public static void DeleteAll() { lock (gate) store = new Store(); }

        /// <summary>Writes the preferences to the file (Unity also does this when the application quits).</summary>
        public static void Save()
        {
            lock (gate)
            {
                if (store == null) return;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.WriteAllText(FilePath, JsonSerializer.Serialize(store));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Debug.LogWarning("PlayerPrefs: could not write " + FilePath + ": " + ex.Message);
                }
            }
        }
    }
}
