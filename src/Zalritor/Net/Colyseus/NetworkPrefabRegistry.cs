/*
 * Looks up prefabs by name by scanning the serialized entry array from the start.
 */
using System;
using UnityEngine;

namespace Zalritor.Net.Colyseus
{
    /// <summary>
    /// Resolves network prefabs by name from the entries configured in the asset.
    /// </summary>
    [CreateAssetMenu(fileName = "NetworkPrefabRegistry", menuName = "Zalritor/Net/NetworkPrefabRegistry")]
    public class NetworkPrefabRegistry : ScriptableObject
    {
        [Serializable]
        public class Entry
        {
            public string name;
            public GameObject prefab;
        }

        [SerializeField] private Entry[] _entries = Array.Empty<Entry>();

        public GameObject Resolve(string prefabName)
        {
            // Null or empty names return null without logging the warning.
            if (string.IsNullOrEmpty(prefabName)) return null;
            for (int i = 0; i < _entries.Length; i++)
            {
                var e = _entries[i];
                // Null slots are skipped, and with duplicate names the earliest entry wins. A
                // matching entry with no prefab assigned returns null without a warning, unlike a
                // missing name.
                if (e != null && e.name == prefabName)
                    return e.prefab;
            }
            Debug.LogWarning($"[NetworkPrefabRegistry] no entry for '{prefabName}'. Add one in the registry asset.");
            return null;
        }
    }
}
