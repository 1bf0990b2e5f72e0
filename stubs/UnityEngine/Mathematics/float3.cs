// Stand-in for Unity.Mathematics' float3: a 3-component float vector.
namespace Unity.Mathematics
{
    public struct float3
    {
        public float x, y, z;

        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static implicit operator float3(UnityEngine.Vector3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator UnityEngine.Vector3(float3 v) => new UnityEngine.Vector3(v.x, v.y, v.z);
        public static explicit operator float3(double3 v) => new float3((float)v.x, (float)v.y, (float)v.z);

        public override string ToString() => $"float3({x}f, {y}f, {z}f)";
    }
}
