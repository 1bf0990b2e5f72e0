// Stand-in for Unity's LayerMask: a bit mask of layers, and the built-in layer names.
namespace UnityEngine
{
    public struct LayerMask
    {
        static readonly string[] builtIn = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };

        int mask;

        public int value { get => mask; set => mask = value; }

        public static implicit operator int(LayerMask mask) => mask.mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { mask = intVal };

        // -1 for a name no layer has.
        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < builtIn.Length; i++)
                if (builtIn[i] != null && builtIn[i] == layerName) return i;
            return -1;
        }
    }
}
