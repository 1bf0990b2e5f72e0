// Stand-in for Unity.Mathematics' float4: a 4-component float vector.
namespace Unity.Mathematics
{
    public struct float4
    {
        public float x, y, z, w;

        public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public float4(float3 xyz, float w) : this(xyz.x, xyz.y, xyz.z, w) { }

        public override string ToString() => $"float4({x}f, {y}f, {z}f, {w}f)";
    }
}
