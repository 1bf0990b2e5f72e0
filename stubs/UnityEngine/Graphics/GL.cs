// Stand-in for Unity's GL: immediate-mode drawing, which records nothing without a GPU.
namespace UnityEngine
{
    public static class GL
    {
        public const int QUADS = 7;

        public static bool sRGBWrite { get; set; }

        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void TexCoord2(float x, float y) { }
        public static void Vertex3(float x, float y, float z) { }
    }
}
