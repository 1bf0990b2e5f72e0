/*
 * Packs an object array for stream payloads as base64 of a compact JSON array, where each value is
 * an object with a type tag "t" and its data, and Decode reverses it. Null, int, long, float,
 * double, bool, string, Vector3, Quaternion and byte arrays keep their type. Anything else is sent
 * as its ToString text and comes back as a string. Bad base64 or non-array JSON decodes to an
 * empty array.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Zalritor.Net.Colyseus
{
    public static class StreamSerializer
    {
        public static string Encode(object[] buffer)
        {
            // Null and empty buffers both encode to an empty string, which Decode turns back into
            // an empty array.
            if (buffer == null || buffer.Length == 0) return "";
            var arr = new JArray();
            foreach (var v in buffer) arr.Add(EncodeOne(v));
            // For example, { 3, true } becomes [{"t":"i","v":3},{"t":"b","v":true}] before base64.
            string json = arr.ToString(Formatting.None);
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json));
        }

        public static object[] Decode(string base64)
        {
            if (string.IsNullOrEmpty(base64)) return Array.Empty<object>();
            string json;
            try { json = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64)); }
            catch (FormatException)
            {
                Debug.LogWarning("[StreamSerializer] payload was not valid base64; dropping.");
                return Array.Empty<object>();
            }
            JArray arr;
            try { arr = JArray.Parse(json); }
            catch (JsonException) { return Array.Empty<object>(); }
            var result = new object[arr.Count];
            for (int i = 0; i < arr.Count; i++) result[i] = DecodeOne(arr[i]);
            return result;
        }

        private static JObject EncodeOne(object v)
        {
            switch (v)
            {
                case null: return new JObject { ["t"] = "n" };
                case int i: return new JObject { ["t"] = "i", ["v"] = i };
                case long l: return new JObject { ["t"] = "l", ["v"] = l };
                case float f: return new JObject { ["t"] = "f", ["v"] = f };
                case double d: return new JObject { ["t"] = "d", ["v"] = d };
                case bool bo: return new JObject { ["t"] = "b", ["v"] = bo };
                case string s: return new JObject { ["t"] = "s", ["v"] = s };
                case Vector3 v3: return new JObject { ["t"] = "v3", ["x"] = v3.x, ["y"] = v3.y, ["z"] = v3.z };
                case Quaternion q: return new JObject { ["t"] = "q", ["x"] = q.x, ["y"] = q.y, ["z"] = q.z, ["w"] = q.w };
                case byte[] bytes: return new JObject { ["t"] = "ba", ["v"] = Convert.ToBase64String(bytes) };
                default:
                    Debug.LogWarning($"[StreamSerializer] unsupported type {v.GetType()}; encoding as string.");
                    return new JObject { ["t"] = "s", ["v"] = v.ToString() };
            }
        }

        private static object DecodeOne(JToken t)
        {
            // Elements that are not objects decode to null, so the result keeps the array's
            // length.
            if (!(t is JObject o)) return null;
            string tag = (string)o["t"];
            switch (tag)
            {
                case "n": return null;
                // Numeric and bool casts throw when "v" is missing or not convertible, and Decode
                // lets that propagate.
                case "i": return (int)o["v"];
                case "l": return (long)o["v"];
                case "f": return (float)o["v"];
                case "d": return (double)o["v"];
                case "b": return (bool)o["v"];
                case "s": return (string)o["v"];
                case "v3": return new Vector3((float)o["x"], (float)o["y"], (float)o["z"]);
                case "q": return new Quaternion((float)o["x"], (float)o["y"], (float)o["z"], (float)o["w"]);
                case "ba":
                    string b64 = (string)o["v"];
                    // A missing or empty "ba" value yields an empty byte array rather than null.
                    return string.IsNullOrEmpty(b64) ? Array.Empty<byte>() : Convert.FromBase64String(b64);
                default:
                    Debug.LogWarning($"[StreamSerializer] unknown tag '{tag}'; returning null.");
                    return null;
            }
        }
    }
}
