// Stand-in for Unity's immediate-mode GUI: the current skin; labels draw nothing without a screen.
namespace UnityEngine
{
    public static class GUI
    {
        static GUISkin current;

        // Setting null restores the default skin, as in Unity.
        public static GUISkin skin
        {
            get => current != null ? current : (current = ScriptableObject.CreateInstance<GUISkin>());
            set => current = value;
        }

        public static void Label(Rect position, string text, GUIStyle style) { }
    }
}
