// Stand-in for Unity's JsonUtility: JSON of an object's serialized fields (public ones and [SerializeField] privates; no properties).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using UnityEngine.Serialization;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class JsonUtility
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        const int MaxDepth = 10;

        public static string ToJson(object obj) => ToJson(obj, false);

        /// <summary>
        /// This stub serializes engine objects like any other, whereas Unity throws
        /// ArgumentException for engine types other than MonoBehaviour and ScriptableObject. Here
        /// the throw covers primitives, strings, arrays and lists instead.
        /// </summary>
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var type = obj.GetType();
            if (type.IsPrimitive || type == typeof(string) || type.IsArray || obj is IList)
                throw new ArgumentException("JsonUtility.ToJson does not support engine types or top-level arrays/primitives.");
            using (var stream = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                    WriteObject(writer, obj, 0);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        /// <summary>
        /// Abstract types are not rejected up front as Unity does with ArgumentException, so
        /// creating the instance fails with a different exception.
        /// </summary>
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            using (var doc = Parse(json))
            {
                var target = New(type);
                ReadObject(doc.RootElement, ref target, type, 0);
                return target;
            }
        }

        /// <summary>
        /// Unlike Unity, this stub does not reject engine objects other than MonoBehaviour and
        /// ScriptableObject. It overwrites their fields like any other.
        /// </summary>
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            using (var doc = Parse(json))
            {
                var target = objectToOverwrite;
                ReadObject(doc.RootElement, ref target, objectToOverwrite.GetType(), 0);
            }
        }

        static JsonDocument Parse(string json)
        {
            try
            {
                var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                {
                    doc.Dispose();
                    throw new ArgumentException("JSON must represent an object type.");
                }
                return doc;
            }
            catch (JsonException ex) { throw new ArgumentException("JSON parse error: " + ex.Message, ex); }
        }

        static object New(Type type)
        {
            if (type == typeof(string)) return "";
            try { return Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(type); }
        }

        static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            foreach (var t in chain)
                foreach (var f in t.GetFields(Fields))
                    if (ObjectCloner.IsSerialized(f) || (f.IsPublic && !f.IsStatic && !f.IsNotSerialized && !f.IsInitOnly && t.Assembly == typeof(Object).Assembly))
                        yield return f;
        }

        // ---- writing ----

        static void WriteObject(Utf8JsonWriter w, object obj, int depth)
        {
            w.WriteStartObject();
            foreach (var f in SerializedFields(obj.GetType()))
            {
                w.WritePropertyName(f.Name);
                WriteValue(w, f.GetValue(obj), f.FieldType, depth + 1);
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object value, Type type, int depth)
        {
            if (typeof(Object).IsAssignableFrom(type))
            {
                w.WriteStartObject();
                w.WriteNumber("instanceID", value is Object o && o != null ? o.GetInstanceID() : 0);
                w.WriteEndObject();
                return;
            }
            if (type == typeof(string)) { w.WriteStringValue((string)value ?? ""); return; }
            if (type == typeof(bool)) { w.WriteBooleanValue((bool)value); return; }
            if (type.IsEnum) { w.WriteNumberValue(Convert.ToInt64(value)); return; }
            if (type == typeof(float)) { WriteFloat(w, (float)value); return; }
            if (type == typeof(double)) { var d = (double)value; if (double.IsFinite(d)) w.WriteNumberValue(d); else w.WriteStringValue(d.ToString(CultureInfo.InvariantCulture)); return; }
            if (type == typeof(char)) { w.WriteNumberValue((int)(char)value); return; }
            if (type.IsPrimitive)
            {
                if (type == typeof(ulong)) w.WriteNumberValue((ulong)value);
                else w.WriteNumberValue(Convert.ToInt64(value));
                return;
            }
            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                var elementType = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                w.WriteStartArray();
                if (value != null && depth <= MaxDepth)
                    foreach (var item in (IEnumerable)value) WriteValue(w, item, elementType, depth + 1);
                w.WriteEndArray();
                return;
            }
            if (value == null) value = depth <= MaxDepth ? New(type) : null;
            if (value == null || depth > MaxDepth) { w.WriteStartObject(); w.WriteEndObject(); return; }
            WriteObject(w, value, depth);
        }

        static void WriteFloat(Utf8JsonWriter w, float f)
        {
            if (float.IsFinite(f)) w.WriteRawValue(f.ToString("R", CultureInfo.InvariantCulture));
            else w.WriteStringValue(f.ToString(CultureInfo.InvariantCulture));
        }

        // ---- reading ----

        static void ReadObject(JsonElement json, ref object target, Type type, int depth)
        {
            if (json.ValueKind != JsonValueKind.Object || depth > MaxDepth) return;
            foreach (var f in SerializedFields(type))
            {
                if (!TryGetProperty(json, f, out var element)) continue;
                var current = f.GetValue(target);
                if (TryRead(element, f.FieldType, current, depth + 1, out var value)) f.SetValue(target, value);
            }
        }

        static bool TryGetProperty(JsonElement json, FieldInfo f, out JsonElement element)
        {
            if (json.TryGetProperty(f.Name, out element)) return true;
            foreach (FormerlySerializedAsAttribute old in f.GetCustomAttributes(typeof(FormerlySerializedAsAttribute), false))
                if (json.TryGetProperty(old.oldName, out element)) return true;
            return false;
        }

        static bool TryRead(JsonElement e, Type type, object current, int depth, out object value)
        {
            value = null;
            try
            {
                if (typeof(Object).IsAssignableFrom(type)) return false;
                if (type == typeof(string))
                {
                    if (e.ValueKind == JsonValueKind.String) { value = e.GetString(); return true; }
                    if (e.ValueKind == JsonValueKind.Number || e.ValueKind == JsonValueKind.True || e.ValueKind == JsonValueKind.False) { value = e.GetRawText(); return true; }
                    return false;
                }
                if (type == typeof(bool))
                {
                    if (e.ValueKind == JsonValueKind.True || e.ValueKind == JsonValueKind.False) { value = e.GetBoolean(); return true; }
                    if (e.ValueKind == JsonValueKind.Number) { value = e.GetDouble() != 0; return true; }
                    return false;
                }
                if (type.IsEnum || type.IsPrimitive)
                {
                    double d;
                    if (e.ValueKind == JsonValueKind.Number) d = e.GetDouble();
                    else if (e.ValueKind == JsonValueKind.String && double.TryParse(e.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)) d = parsed;
                    else return false;
                    if (type.IsEnum) { value = Enum.ToObject(type, (long)d); return true; }
                    if (type == typeof(float)) value = (float)d;
                    else if (type == typeof(double)) value = d;
                    else if (type == typeof(long) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var l)) value = l;
                    else if (type == typeof(ulong) && e.ValueKind == JsonValueKind.Number && e.TryGetUInt64(out var ul)) value = ul;
                    else if (type == typeof(char)) value = (char)(int)d;
                    else value = Convert.ChangeType((long)d, type, CultureInfo.InvariantCulture);
                    return true;
                }
                if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
                {
                    if (e.ValueKind != JsonValueKind.Array) return false;
                    var elementType = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                    var items = new List<object>();
                    foreach (var item in e.EnumerateArray())
                        items.Add(TryRead(item, elementType, null, depth + 1, out var v) ? v : Default(elementType));
                    if (type.IsArray)
                    {
                        var array = Array.CreateInstance(elementType, items.Count);
                        for (var i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                        value = array;
                    }
                    else
                    {
                        var list = (IList)Activator.CreateInstance(type);
                        foreach (var item in items) list.Add(item);
                        value = list;
                    }
                    return true;
                }
                if (e.ValueKind != JsonValueKind.Object) return false;
                var target = current ?? New(type);
                ReadObject(e, ref target, type, depth);
                value = target;
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is InvalidCastException)
            {
                return false;
            }
        }

        static object Default(Type t) => t.IsValueType ? Activator.CreateInstance(t) : t == typeof(string) ? "" : null;
    }
}
