// Stand-in for Unity's Object.Instantiate: clones an object tree and its components' serialized fields, remapping references into the copy.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine.StandIn
{
    static class ObjectCloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Assembly engine = typeof(Object).Assembly;
        static readonly ConcurrentDictionary<Type, FieldInfo[]> copied = new ConcurrentDictionary<Type, FieldInfo[]>();

        internal static Object Instantiate(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null) return CloneAsset(original);

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var root = CloneNode(sourceGo, map, Scenes.HandleForNewObject());
            root.name = sourceGo.name + "(Clone)";
            foreach (var pair in map.ToArray())
                if (pair.Key is Component src) CopyFields(src, pair.Value, map);

            var t = root.transform;
            var source = sourceGo.transform;
            if (position.HasValue)
            {
                if (parent != null) t.SetParent(parent, false);
                t.position = position.Value;
                t.rotation = rotation ?? Quaternion.identity;
            }
            else if (parent != null)
            {
                if (worldSpace)
                {
                    t.localPositionValue = source.position;
                    t.localRotationValue = source.rotation;
                    t.SetParent(parent, true);
                }
                else t.SetParent(parent, false);
            }
            else
            {
                t.localPositionValue = source.position;
                t.localRotationValue = source.rotation;
            }
            Lifecycle.TreeAdded(root);
            return map[original];
        }

        static GameObject CloneNode(GameObject source, Dictionary<Object, Object> map, int sceneHandle)
        {
            var go = new GameObject(source.name, source.active, sceneHandle) { tag = source.tag, layer = source.layer };
            map[source] = go;
            foreach (var c in source.components)
            {
                if (c.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.gameObjectRef = go;
                go.components.Add(copy);
                map[c] = copy;
                if (c is Transform st)
                {
                    var tt = (Transform)copy;
                    tt.localPositionValue = st.localPositionValue;
                    tt.localRotationValue = st.localRotationValue;
                    tt.localScaleValue = st.localScaleValue;
                }
                if (c is Behaviour sb) ((Behaviour)copy).enabledValue = sb.enabledValue;
            }
            Objects.Register(go);
            foreach (var child in source.transform.children)
            {
                var cc = CloneNode(child.gameObject, map, sceneHandle);
                cc.transform.parentRef = go.transform;
                go.transform.children.Add(cc.transform);
            }
            return go;
        }

        static Object CloneAsset(Object original)
        {
            var type = original.GetType();
            Object copy;
            try { copy = (Object)Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { copy = (Object)RuntimeHelpers.GetUninitializedObject(type); }
            CopyFields(original, copy, new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance) { [original] = copy });
            copy.name = original.name + "(Clone)";
            if (copy is ScriptableObject so)
            {
                Objects.RegisterAsset(so);
                Lifecycle.ScriptableCreated(so);
            }
            return copy;
        }

        /// <summary>The fields Instantiate copies: every field of engine classes; Unity's serialized fields of game classes.</summary>
        static FieldInfo[] CopiedFields(Type type) => copied.GetOrAdd(type, t =>
        {
            var list = new List<FieldInfo>();
            for (; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour)
                   && t != typeof(ScriptableObject) && t != typeof(Transform) && t != typeof(object); t = t.BaseType)
            {
                var engineType = t.Assembly == engine;
                foreach (var f in t.GetFields(Fields))
                    if (engineType ? !typeof(Delegate).IsAssignableFrom(f.FieldType) : IsSerialized(f))
                        list.Add(f);
            }
            return list.ToArray();
        });

        static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            foreach (var f in CopiedFields(source.GetType()))
                f.SetValue(target, CloneValue(f.GetValue(source), map, 0));
        }

        internal static bool IsSerialized(FieldInfo f)
            => !f.IsStatic && !f.IsInitOnly && !f.IsLiteral && !f.IsNotSerialized
               && (f.IsPublic || f.IsDefined(typeof(SerializeField), false) || f.IsDefined(typeof(SerializeReference), false))
               && IsSerializableType(f.FieldType, true);

        static bool IsSerializableType(Type t, bool allowContainer)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (allowContainer && t.IsArray && t.GetArrayRank() == 1) return IsSerializableType(t.GetElementType(), false);
            if (allowContainer && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(t.GetGenericArguments()[0], false);
            // In game classes, a field marked SerializeReference whose declared type is an
            // interface or an abstract class is rejected here and so is not copied, and each
            // object it reaches is cloned separately. Unity copies such fields and keeps
            // references that are shared within the object shared.
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface || t.IsGenericType || t.Assembly == typeof(object).Assembly) return false;
            return t.Assembly == engine || t.IsDefined(typeof(SerializableAttribute), false);
        }

        static object CloneValue(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string _: return value;
                case Delegate _: return value;
            }
            var t = value.GetType();
            if (t.IsPrimitive || t.IsEnum) return value;
            if (t.IsArray && t.GetArrayRank() == 1)
            {
                var source = (Array)value;
                var copy = Array.CreateInstance(t.GetElementType(), source.Length);
                for (var i = 0; i < source.Length; i++) copy.SetValue(CloneValue(source.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(t);
                foreach (var item in (IList)value) copy.Add(CloneValue(item, map, depth + 1));
                return copy;
            }
            if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(Dictionary<,>) || t.GetGenericTypeDefinition() == typeof(HashSet<>)))
                return Activator.CreateInstance(t, value);
            if (depth > 7 || t.IsValueType) return value;
            if (t.Assembly != engine && !t.IsDefined(typeof(SerializableAttribute), false)) return value;
            object clone;
            try { clone = Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { clone = RuntimeHelpers.GetUninitializedObject(t); }
            for (var bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
                foreach (var f in bt.GetFields(Fields))
                    if (bt.Assembly == engine ? !typeof(Delegate).IsAssignableFrom(f.FieldType) : IsSerialized(f))
                        f.SetValue(clone, CloneValue(f.GetValue(value), map, depth + 1));
            return clone;
        }
    }
}
