// Stand-in for Unity.Mathematics' double2: a 2-component double vector.
namespace Unity.Mathematics
{
    public struct double2
    {
        public double x, y;

        public double2(double x, double y) { this.x = x; this.y = y; }

        public static implicit operator double2(int2 v) => new double2(v.x, v.y);

        public static double2 operator -(double2 a, double2 b) => new double2(a.x - b.x, a.y - b.y);
        public static double2 operator -(double2 a, double b) => new double2(a.x - b, a.y - b);
        public static double2 operator *(double2 a, double b) => new double2(a.x * b, a.y * b);

        public override string ToString() => $"double2({x}, {y})";
    }
}
