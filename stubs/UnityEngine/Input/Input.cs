// Stand-in for Unity's Input (the old input manager): no keyboard exists here, so no key is ever pressed.
namespace UnityEngine
{
    public static class Input
    {
        public static bool GetKey(KeyCode key) => false;
        public static bool GetKeyDown(KeyCode key) => false;
        public static bool GetKeyUp(KeyCode key) => false;
        public static float GetAxis(string axisName) => 0f;
        public static bool GetMouseButton(int button) => false;
    }
}
