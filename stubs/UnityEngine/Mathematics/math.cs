// Stand-in for Unity.Mathematics' math: the scalar and vector functions the project uses, with the library's definitions.
using System;

namespace Unity.Mathematics
{
    public static class math
    {
        public const double PI = 3.14159265358979323846;

        public static int min(int x, int y) => x < y ? x : y;
        public static double min(double x, double y) => x < y ? x : y;
        public static double max(double x, double y) => x > y ? x : y;
        public static int clamp(int x, int a, int b) => max(a, min(b, x));
        public static double clamp(double x, double a, double b) => max(a, min(b, x));
        /// <summary>
        /// This int max is private in this stub, unlike the library, where math.max(int, int) is
        /// public.
        /// </summary>
        static int max(int x, int y) => x > y ? x : y;
        public static float saturate(float x) => x < 0f ? 0f : x > 1f ? 1f : x;
        public static double abs(double x) => Math.Abs(x);
        public static double floor(double x) => Math.Floor(x);
        public static double2 floor(double2 x) => new double2(Math.Floor(x.x), Math.Floor(x.y));
        public static double sqrt(double x) => Math.Sqrt(x);
        public static double log(double x) => Math.Log(x);
        public static double log2(double x) => Math.Log2(x);
        public static double tan(double x) => Math.Tan(x);
        public static double asin(double x) => Math.Asin(x);
        public static double atan2(double y, double x) => Math.Atan2(y, x);
        public static double lerp(double x, double y, double s) => x + s * (y - x);

        public static float smoothstep(float a, float b, float x)
        {
            var t = saturate((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        public static double smoothstep(double a, double b, double x)
        {
            var t = clamp((x - a) / (b - a), 0.0, 1.0);
            return t * t * (3.0 - 2.0 * t);
        }

        public static float dot(float3 x, float3 y) => x.x * y.x + x.y * y.y + x.z * y.z;
        public static double dot(double3 x, double3 y) => x.x * y.x + x.y * y.y + x.z * y.z;
        public static double length(double2 x) => Math.Sqrt(x.x * x.x + x.y * x.y);
        public static double length(double3 x) => Math.Sqrt(dot(x, x));
        public static double3 normalize(double3 x) => x / length(x);
        public static double3 cross(double3 x, double3 y) => new double3(x.y * y.z - x.z * y.y, x.z * y.x - x.x * y.z, x.x * y.y - x.y * y.x);

        // The default when x is too short to normalize, as the library does.
        public static double3 normalizesafe(double3 x, double3 defaultvalue = default)
        {
            var len = dot(x, x);
            return len > 1.17549435e-38 ? x / Math.Sqrt(len) : defaultvalue;
        }
    }
}
