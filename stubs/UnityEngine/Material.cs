// Stand-in for Unity's Material: a shader, its property values and keywords, kept as plain state.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();
        readonly Dictionary<string, Vector2> scales = new Dictionary<string, Vector2>();
        readonly HashSet<string> properties = new HashSet<string>();
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();

        public Material() { }
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source) { name = source.name; shader = source.shader; properties.UnionWith(source.properties); CopyPropertiesFromMaterial(source); }

        public Shader shader { get; set; }

        /// <summary>Declares a shader property on this material (what the shader would provide).</summary>
        public void AddProperty(string property) => properties.Add(property);

        /// <summary>
        /// HasProperty is true only for names given to AddProperty or copied by the copy
        /// constructor, and setting a value never declares a name, unlike Unity, which asks the
        /// material's shader.
        /// </summary>
        public bool HasProperty(string property) => properties.Contains(property);
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));
        public void SetTextureOffset(string property, Vector2 offset) => offsets[property] = offset;
        public Vector2 GetTextureOffset(string property) => offsets.TryGetValue(property, out var v) ? v : default;

        /// <summary>
        /// This stub always uses _MainTex, unlike Unity, which uses the texture property the shader
        /// marks as main and falls back to _MainTex.
        /// </summary>
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public Vector2 mainTextureScale { get => scales.TryGetValue("_MainTex", out var v) ? v : Vector2.one; set => scales["_MainTex"] = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public void SetFloat(string name, float value) => values[name] = value;
        public void SetFloat(int nameID, float value) => values[Shader.NameOf(nameID)] = value;
        public float GetFloat(string name) => values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetInt(string name, int value) => values[name] = (float)value;
        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Color c ? c : default;
        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));
        public void SetVector(int nameID, Vector4 value) => values[Shader.NameOf(nameID)] = value;
        public void SetMatrix(int nameID, Matrix4x4 value) => values[Shader.NameOf(nameID)] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetTexture(int nameID, Texture value) => values[Shader.NameOf(nameID)] = value;
        public Texture GetTexture(string name) => values.TryGetValue(name, out var v) ? v as Texture : null;

        public string[] shaderKeywords
        {
            get { var all = new string[keywords.Count]; keywords.CopyTo(all); return all; }
            set { keywords.Clear(); if (value != null) keywords.UnionWith(value); }
        }

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);

        // Copies values, texture offsets and scales, and keywords; the source's are left as they are.
        public void CopyPropertiesFromMaterial(Material source)
        {
            foreach (var pair in source.values) values[pair.Key] = pair.Value;
            foreach (var pair in source.offsets) offsets[pair.Key] = pair.Value;
            foreach (var pair in source.scales) scales[pair.Key] = pair.Value;
            keywords.Clear();
            keywords.UnionWith(source.keywords);
        }

        // Nothing draws here, so no pass is ever set.
        public bool SetPass(int pass) => false;
    }
}
