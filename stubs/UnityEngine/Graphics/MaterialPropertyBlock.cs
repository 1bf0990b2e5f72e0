// Stand-in for Unity's MaterialPropertyBlock: per-draw property values, kept as plain state.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class MaterialPropertyBlock
    {
        /// <summary>
        /// Values cannot be read back in this stub; Unity also offers Get methods.
        /// </summary>
        readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => values[nameID] = value;
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;
        public void SetMatrix(int nameID, Matrix4x4 value) => values[nameID] = value;
    }
}
