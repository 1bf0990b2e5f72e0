// Stand-in for Unity's Material: named texture properties and their offsets, kept as plain state.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();
        readonly HashSet<string> properties = new HashSet<string>();

        public Material() { }
        public Material(Material source) { name = source.name; properties.UnionWith(source.properties); }

        /// <summary>Declares a shader property on this material (what the shader would provide).</summary>
        public void AddProperty(string property) => properties.Add(property);

        public bool HasProperty(string property) => properties.Contains(property);
        public void SetTextureOffset(string property, Vector2 offset) => offsets[property] = offset;
        public Vector2 GetTextureOffset(string property) => offsets.TryGetValue(property, out var v) ? v : default;
    }
}
