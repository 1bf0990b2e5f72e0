// Stand-in for Unity's Cursor: the cursor image, kept as plain state.
namespace UnityEngine
{
    public static class Cursor
    {
        internal static Texture2D texture;
        internal static Vector2 hotspot;

        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }

        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
            Cursor.texture = texture;
            Cursor.hotspot = hotspot;
        }
    }
}
