// Stand-in for Unity's Mathf.PerlinNoise: classic 2D gradient noise mapped to 0..1.
using System;

namespace UnityEngine
{
    static class Perlin
    {
        static readonly int[] perm = Build();

        static int[] Build()
        {
            var p = new int[512];
            var rng = new System.Random(0);
            var basePerm = new int[256];
            for (var i = 0; i < 256; i++) basePerm[i] = i;
            for (var i = 255; i > 0; i--) { var j = rng.Next(i + 1); var t = basePerm[i]; basePerm[i] = basePerm[j]; basePerm[j] = t; }
            for (var i = 0; i < 512; i++) p[i] = basePerm[i & 255];
            return p;
        }

        static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);

        static float Grad(int hash, float x, float y)
        {
            switch (hash & 3)
            {
                case 0: return x + y;
                case 1: return -x + y;
                case 2: return x - y;
                default: return -x - y;
            }
        }

        /// <summary>
        /// At whole-number inputs, x and y become 0 after flooring, so every gradient term is 0 and
        /// the result is exactly 0.5. Unity's own noise gives other values at those points.
        /// </summary>
        public static float Noise(float x, float y)
        {
            var xi = (int)Math.Floor(x) & 255;
            var yi = (int)Math.Floor(y) & 255;
            x -= (float)Math.Floor(x);
            y -= (float)Math.Floor(y);
            var u = Fade(x);
            var v = Fade(y);
            var a = perm[xi] + yi;
            var b = perm[xi + 1] + yi;
            var n = Mathf.LerpUnclamped(
                Mathf.LerpUnclamped(Grad(perm[a], x, y), Grad(perm[b], x - 1f, y), u),
                Mathf.LerpUnclamped(Grad(perm[a + 1], x, y - 1f), Grad(perm[b + 1], x - 1f, y - 1f), u), v);
            return Mathf.Clamp01((n + 1f) * 0.5f);
        }
    }
}
