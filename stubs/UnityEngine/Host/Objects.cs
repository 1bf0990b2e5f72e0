// Stand-in for Unity's object registry: the live game objects and assets, lookups, and the destroy queue.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.StandIn
{
    static class Objects
    {
        static readonly List<GameObject> gameObjects = new List<GameObject>();
        static readonly List<Object> assets = new List<Object>();
        static readonly List<Object> pending = new List<Object>();
        static readonly List<(Object obj, float at)> timed = new List<(Object, float)>();

        internal static void Reset()
        {
            foreach (var go in gameObjects) MarkDestroyed(go);
            foreach (var a in assets) a.destroyed = true;
            gameObjects.Clear();
            assets.Clear();
            pending.Clear();
            timed.Clear();
        }

        static void MarkDestroyed(GameObject go)
        {
            go.destroyed = true;
            foreach (var c in go.components) c.destroyed = true;
        }

        internal static void Register(GameObject go) => gameObjects.Add(go);

        internal static void RegisterAsset(Object asset)
        {
            if (!assets.Contains(asset)) assets.Add(asset);
        }

        /// <summary>Game objects of loaded scenes (not prefabs), in creation order.</summary>
        internal static List<GameObject> LiveGameObjects()
            => gameObjects.Where(g => !g.destroyed && !Scenes.IsPrefabHandle(g.transform.root.gameObject.sceneHandle)).ToList();

        internal static List<GameObject> Roots(int sceneHandle)
            => gameObjects.Where(g => !g.destroyed && g.transform.parentRef == null && g.sceneHandle == sceneHandle).ToList();

        internal static int RootIndex(GameObject go) => Roots(go.sceneHandle).IndexOf(go);

        internal static GameObject FindGameObject(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.Contains("/"))
            {
                var rooted = name.StartsWith("/");
                var parts = name.Trim('/').Split(new[] { '/' }, 2);
                foreach (var go in LiveGameObjects())
                {
                    if (go.name != parts[0] || (rooted && go.transform.parentRef != null)) continue;
                    var t = parts.Length > 1 ? go.transform.Find(parts[1]) : go.transform;
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            foreach (var go in LiveGameObjects())
                if (go.name == name && go.activeInHierarchy) return go;
            return null;
        }

        internal static IEnumerable<Object> Find(Type type, bool includeInactive, bool sortById = false)
        {
            var found = new List<Object>();
            if (typeof(GameObject).IsAssignableFrom(type) || type == typeof(Object))
                found.AddRange(LiveGameObjects().Where(g => includeInactive || g.activeInHierarchy));
            if (type != typeof(GameObject))
            {
                foreach (var go in LiveGameObjects())
                {
                    if (!includeInactive && !go.activeInHierarchy) continue;
                    foreach (var c in go.components)
                        if (!c.destroyed && type.IsInstanceOfType(c)) found.Add(c);
                }
                if (!typeof(Component).IsAssignableFrom(type))
                    found.AddRange(assets.Where(a => !a.destroyed && type.IsInstanceOfType(a)));
            }
            return sortById ? found.OrderBy(o => o.GetInstanceID()).ToList() : found;
        }

        // ---- destroy ----

        internal static void QueueDestroy(Object obj, float t)
        {
            if (t > 0f) timed.Add((obj, Time.time + t));
            else if (!pending.Contains(obj)) pending.Add(obj);
        }

        /// <summary>Destroys what Destroy queued for the end of this frame, and what is due of the delayed ones.</summary>
        internal static void ProcessDestroyQueue()
        {
            for (var i = timed.Count - 1; i >= 0; i--)
                if (Time.time >= timed[i].at) { QueueDestroy(timed[i].obj, 0f); timed.RemoveAt(i); }
            for (var guard = 0; pending.Count > 0 && guard < 100; guard++)
            {
                var batch = pending.ToArray();
                pending.Clear();
                foreach (var o in batch)
                    if (!o.destroyed) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead: " + t.gameObject.name);
                    break;
                case Component c:
                    DestroyComponent(c);
                    break;
                default:
                    if (obj is ScriptableObject so) Lifecycle.ScriptableDestroyed(so);
                    obj.destroyed = true;
                    assets.Remove(obj);
                    break;
            }
        }

        static void DestroyGameObject(GameObject go)
        {
            var tree = GameObject.Descendants(go).ToList();
            if (go.activeInHierarchy)
                foreach (var g in tree)
                    if (g.activeInHierarchy)
                        foreach (var c in g.components.ToArray())
                            if (c is MonoBehaviour mb) Lifecycle.Disable(mb);
            foreach (var g in tree)
                foreach (var c in g.components.ToArray())
                    if (c is MonoBehaviour mb) Lifecycle.DestroyBehaviour(mb);
            go.transform.parentRef?.children.Remove(go.transform);
            go.transform.parentRef = null;
            foreach (var g in tree)
            {
                MarkDestroyed(g);
                gameObjects.Remove(g);
            }
        }

        /// <summary>
        /// The component is removed even when another component on the same object requires it
        /// through RequireComponent. Unity refuses that removal and logs an error.
        /// </summary>
        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                Lifecycle.Disable(mb);
                Lifecycle.DestroyBehaviour(mb);
            }
            c.destroyed = true;
            c.gameObjectRef?.components.Remove(c);
        }

        /// <summary>Destroys every root object of a scene at once (scene unload, quit).</summary>
        internal static void DestroyScene(int sceneHandle)
        {
            foreach (var root in Roots(sceneHandle))
                if (!root.destroyed) DestroyGameObject(root);
        }
    }
}
