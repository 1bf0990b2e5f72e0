// Stand-in for Unity.Mathematics' double3: a 3-component double vector.
namespace Unity.Mathematics
{
    public struct double3
    {
        public double x, y, z;

        public double3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

        public double2 xz => new double2(x, z);

        public static implicit operator double3(float3 v) => new double3(v.x, v.y, v.z);

        public static double3 operator +(double3 a, double3 b) => new double3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static double3 operator -(double3 a, double3 b) => new double3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static double3 operator *(double3 a, double b) => new double3(a.x * b, a.y * b, a.z * b);
        public static double3 operator /(double3 a, double b) => new double3(a.x / b, a.y / b, a.z / b);

        public override string ToString() => $"double3({x}, {y}, {z})";
    }
}
