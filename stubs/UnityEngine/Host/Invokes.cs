// Stand-in for Unity's MonoBehaviour.Invoke scheduler: named methods called after a delay, once or repeating, on scaled time.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.StandIn
{
    static class Invokes
    {
        sealed class Pending
        {
            public MonoBehaviour Owner;
            public string Method;
            public float At;
            public float Repeat;
        }

        static readonly List<Pending> pending = new List<Pending>();

        internal static void Reset() => pending.Clear();

        internal static void Add(MonoBehaviour owner, string method, float delay, float repeat)
            => pending.Add(new Pending { Owner = owner, Method = method, At = Time.time + Mathf.Max(0f, delay), Repeat = repeat });

        internal static void Cancel(MonoBehaviour owner, string method)
            => pending.RemoveAll(p => p.Owner == owner && (method == null || p.Method == method));

        internal static bool IsInvoking(MonoBehaviour owner, string method)
            => pending.Any(p => ReferenceEquals(p.Owner, owner) && (method == null || p.Method == method));

        /// <summary>Calls the invokes that are due (after Update, like coroutines); objects that are inactive wait.</summary>
        internal static void Process()
        {
            foreach (var p in pending.ToArray())
            {
                if (!pending.Contains(p)) continue;
                if (p.Owner.destroyed) { pending.Remove(p); continue; }
                if (Time.time < p.At || !p.Owner.gameObjectRef.activeInHierarchy) continue;
                if (p.Repeat > 0f) p.At += p.Repeat;
                else pending.Remove(p);
                var m = Messages.FindMethod(p.Owner.GetType(), p.Method, 0);
                if (m == null)
                {
                    Debug.LogError("Trying to Invoke method: " + p.Owner.GetType().Name + "." + p.Method + " couldn't be called.");
                    pending.Remove(p);
                    continue;
                }
                Lifecycle.Invoke(p.Owner, m, null);
            }
        }
    }
}
