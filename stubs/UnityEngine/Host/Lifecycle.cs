// Stand-in for Unity's script lifecycle: Awake, OnEnable, Start, the update messages, OnDisable and OnDestroy, in Unity's order.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.StandIn
{
    static class Lifecycle
    {
        internal enum Message { Update, FixedUpdate, LateUpdate }

        sealed class Entry
        {
            public MonoBehaviour Behaviour;
            public int Order;
            public Action[] Calls = new Action[3];
        }

        static int creationCounter;
        static readonly List<Entry> entries = new List<Entry>();
        static readonly Dictionary<MonoBehaviour, Entry> byBehaviour = new Dictionary<MonoBehaviour, Entry>();
        static readonly List<MonoBehaviour> pendingStart = new List<MonoBehaviour>();
        static readonly ConcurrentDictionary<Type, int> orders = new ConcurrentDictionary<Type, int>();

        static int deferDepth;

        internal static int NextCreationOrder() => System.Threading.Interlocked.Increment(ref creationCounter);

        /// <summary>While a scene is being built no script wakes, so the builder can wire fields first, as a scene file would.</summary>
        internal static void BeginDefer() => deferDepth++;

        /// <summary>Ends a scene build: Awake then OnEnable for every script of the given roots' active objects, object by object.</summary>
        internal static void EndDefer(IEnumerable<GameObject> roots)
        {
            deferDepth--;
            if (deferDepth > 0) return;
            foreach (var root in roots.ToList()) Activate(root);
        }

        internal static void Reset()
        {
            entries.Clear();
            byBehaviour.Clear();
            pendingStart.Clear();
            deferDepth = 0;
        }

        /// <summary>
        /// Only the DefaultExecutionOrder attribute sets the order here; Unity also takes orders
        /// from the project's Script Execution Order settings.
        /// </summary>
        static int OrderOf(Type t) => orders.GetOrAdd(t, type =>
            type.GetCustomAttributes(typeof(DefaultExecutionOrder), true) is DefaultExecutionOrder[] a && a.Length > 0 ? a[0].order : 0);

        static void Register(MonoBehaviour mb)
        {
            if (byBehaviour.ContainsKey(mb)) return;
            var e = new Entry { Behaviour = mb, Order = OrderOf(mb.GetType()) };
            var names = new[] { "Update", "FixedUpdate", "LateUpdate" };
            for (var i = 0; i < 3; i++)
            {
                var m = Messages.FindMethod(mb.GetType(), names[i], 0);
                if (m != null && m.ReturnType == typeof(void))
                    e.Calls[i] = (Action)Delegate.CreateDelegate(typeof(Action), mb, m);
            }
            byBehaviour[mb] = e;
            var index = entries.Count;
            while (index > 0 && Compare(entries[index - 1], e) > 0) index--;
            entries.Insert(index, e);
        }

        /// <summary>
        /// Scripts with equal order run in creation order here, while Unity leaves their relative
        /// order undefined.
        /// </summary>
        static int Compare(Entry a, Entry b)
            => a.Order != b.Order ? a.Order.CompareTo(b.Order) : a.Behaviour.creationOrder.CompareTo(b.Behaviour.creationOrder);

        /// <summary>A component was added to a game object: Awake and OnEnable run at once when the object is active.</summary>
        internal static void ComponentAdded(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            Register(mb);
            if (deferDepth > 0 || !c.gameObjectRef.activeInHierarchy) return;
            Awake(mb);
            Enable(mb);
        }

        /// <summary>A cloned or newly activated tree: each script gets Awake then OnEnable, object by object.</summary>
        internal static void TreeAdded(GameObject root)
        {
            foreach (var go in GameObject.Descendants(root).ToList())
                foreach (var c in go.components)
                    if (c is MonoBehaviour mb) Register(mb);
            if (deferDepth == 0 && root.activeInHierarchy) Activate(root);
        }

        static void Activate(GameObject go)
        {
            if (go.destroyed || !go.activeInHierarchy) return;
            foreach (var c in go.components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || c.destroyed || !go.activeInHierarchy) continue;
                Register(mb);
                Awake(mb);
                Enable(mb);
            }
            foreach (var child in go.transform.children.ToArray())
                if (child.gameObject.active) Activate(child.gameObject);
        }

        static void Deactivate(GameObject go)
        {
            foreach (var c in go.components.ToArray())
                if (c is MonoBehaviour mb)
                {
                    Disable(mb);
                    Coroutines.Stop(mb, r => true);
                }
            foreach (var child in go.transform.children.ToArray())
                if (child.gameObject.active) Deactivate(child.gameObject);
        }

        internal static void HierarchyActiveChanged(GameObject go, bool nowActive)
        {
            if (nowActive) { if (deferDepth == 0) Activate(go); }
            else Deactivate(go);
        }

        internal static void EnabledChanged(Behaviour b, bool nowEnabled)
        {
            if (!(b is MonoBehaviour mb)) return;
            if (nowEnabled)
            {
                if (deferDepth > 0) return;
                Awake(mb);
                Enable(mb);
            }
            else Disable(mb);
        }

        internal static void Awake(MonoBehaviour mb)
        {
            if (mb.awoken || mb.destroyed) return;
            mb.awoken = true;
            Call(mb, "Awake");
        }

        internal static void Enable(MonoBehaviour mb)
        {
            if (mb.enableSent || mb.destroyed || !mb.enabledValue || !mb.gameObjectRef.activeInHierarchy) return;
            mb.enableSent = true;
            Call(mb, "OnEnable");
            if (!mb.started && !pendingStart.Contains(mb)) pendingStart.Add(mb);
        }

        internal static void Disable(MonoBehaviour mb)
        {
            if (!mb.enableSent) return;
            mb.enableSent = false;
            Call(mb, "OnDisable");
        }

        internal static void DestroyBehaviour(MonoBehaviour mb)
        {
            Coroutines.Stop(mb, r => true);
            Invokes.Cancel(mb, null);
            if (mb.awoken) Call(mb, "OnDestroy");
            mb.destroyed = true;
            pendingStart.Remove(mb);
            if (byBehaviour.TryGetValue(mb, out var e))
            {
                byBehaviour.Remove(mb);
                entries.Remove(e);
            }
        }

        internal static void ScriptableCreated(ScriptableObject so)
        {
            Call(so, "Awake");
            Call(so, "OnEnable");
        }

        internal static void ScriptableDestroyed(ScriptableObject so)
        {
            Call(so, "OnDisable");
            Call(so, "OnDestroy");
        }

        /// <summary>Start runs once, before the script's first Update, for every enabled script that has not started.</summary>
        internal static void ProcessStarts()
        {
            while (pendingStart.Count > 0)
            {
                var batch = pendingStart.ToArray();
                pendingStart.Clear();
                foreach (var mb in batch)
                {
                    if (mb.started || mb.destroyed || !mb.isActiveAndEnabled) continue;
                    mb.started = true;
                    var m = Messages.FindMethod(mb.GetType(), "Start", 0);
                    if (m == null) continue;
                    var result = Invoke(mb, m, null);
                    if (result is IEnumerator routine && mb.isActiveAndEnabled) Coroutines.Start(mb, routine, null);
                }
            }
        }

        internal static void CallAll(Message message)
        {
            foreach (var e in entries.ToArray())
            {
                var call = e.Calls[(int)message];
                var mb = e.Behaviour;
                if (call == null || !mb.started || mb.destroyed || !mb.isActiveAndEnabled) continue;
                try { call(); }
                catch (Exception ex) { Debug.LogException(ex, mb); }
            }
        }

        /// <summary>Sends a message with its argument to every script on an active object (OnApplicationQuit, OnApplicationPause, ...).</summary>
        internal static void Broadcast(string method, object arg)
        {
            foreach (var e in entries.ToArray())
            {
                var mb = e.Behaviour;
                if (mb.destroyed || !mb.gameObjectRef.activeInHierarchy) continue;
                var m = Messages.FindMethod(mb.GetType(), method, arg == null ? 0 : 1);
                if (m != null) Invoke(mb, m, arg == null ? null : new[] { arg });
            }
        }

        static void Call(Object target, string method)
        {
            var m = Messages.FindMethod(target.GetType(), method, 0);
            if (m != null) Invoke(target, m, null);
        }

        internal static object Invoke(Object target, MethodInfo m, object[] args)
        {
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex, target); }
            return null;
        }
    }
}
