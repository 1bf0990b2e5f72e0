// Stand-in for Unity.Mathematics' int2: a 2-component int vector.
namespace Unity.Mathematics
{
    public struct int2
    {
        public int x, y;

        public int2(int x, int y) { this.x = x; this.y = y; }

        public static explicit operator int2(double2 v) => new int2((int)v.x, (int)v.y);

        public override string ToString() => $"int2({x}, {y})";
    }
}
