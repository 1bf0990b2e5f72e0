// Stand-in for Unity's Shader: shaders by name, property name ids, and global values and keywords kept as plain state.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> names = new List<string>();
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, object> globals = new Dictionary<string, object>();
        static readonly HashSet<string> globalKeywords = new HashSet<string>();

        Shader(string name) { this.name = name; }

        // Every shader a build ships is found by its name; the same name gives the same shader.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!shaders.TryGetValue(name, out var shader)) shaders[name] = shader = new Shader(name);
            return shader;
        }

        // Ids are handed out in first-use order; the same name always gives the same id.
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (ids.TryGetValue(name, out var id)) return id;
                ids[name] = id = names.Count;
                names.Add(name);
                return id;
            }
        }

        internal static string NameOf(int id)
        {
            lock (ids) return id >= 0 && id < names.Count ? names[id] : "#" + id;
        }

        public static void SetGlobalFloat(int nameID, float value) => globals[NameOf(nameID)] = value;
        public static void SetGlobalMatrix(int nameID, Matrix4x4 value) => globals[NameOf(nameID)] = value;
        public static void SetGlobalTexture(int nameID, Texture value) => globals[NameOf(nameID)] = value;
        public static void DisableKeyword(string keyword) => globalKeywords.Remove(keyword);
    }
}
