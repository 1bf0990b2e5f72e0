// Stand-in for Unity's message dispatch: finds script methods by name, private ones too (SendMessage, Invoke, lifecycle).
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;

namespace UnityEngine.StandIn
{
    static class Messages
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly ConcurrentDictionary<(Type, string), MethodInfo[]> cache = new ConcurrentDictionary<(Type, string), MethodInfo[]>();

        /// <summary>The methods of that name on the type and its bases, most derived first.</summary>
        static MethodInfo[] Methods(Type type, string name) => cache.GetOrAdd((type, name), key =>
        {
            var found = new System.Collections.Generic.List<MethodInfo>();
            for (var t = key.Item1; t != null && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
                found.AddRange(t.GetMethods(Flags).Where(m => m.Name == key.Item2 && !m.IsGenericMethodDefinition));
            return found.ToArray();
        });

        internal static MethodInfo FindMethod(Type type, string name, int parameterCount)
            => Methods(type, name).FirstOrDefault(m => m.GetParameters().Length == parameterCount);

        /// <summary>Calls the named method on every script of an active object; true when one had it.</summary>
        internal static bool Send(GameObject go, string methodName, object value)
        {
            if (go.destroyed || !go.activeInHierarchy) return false;
            var any = false;
            foreach (var c in go.components.ToArray())
            {
                if (!(c is MonoBehaviour) || c.destroyed) continue;
                var methods = Methods(c.GetType(), methodName);
                MethodInfo chosen = null;
                object[] args = null;
                foreach (var m in methods)
                {
                    var ps = m.GetParameters();
                    if (ps.Length == 1 && (value == null ? !ps[0].ParameterType.IsValueType : ps[0].ParameterType.IsInstanceOfType(value)))
                    { chosen = m; args = new[] { value }; break; }
                    if (ps.Length == 0 && chosen == null) chosen = m;
                }
                if (chosen == null) continue;
                any = true;
                var result = Lifecycle.Invoke(c, chosen, args);
                if (result is System.Collections.IEnumerator routine && c is MonoBehaviour mb && mb.isActiveAndEnabled)
                    Coroutines.Start(mb, routine, methodName);
            }
            return any;
        }
    }
}
