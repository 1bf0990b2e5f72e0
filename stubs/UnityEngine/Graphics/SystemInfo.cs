// Stand-in for Unity's SystemInfo: what the (absent) graphics device supports.
namespace UnityEngine
{
    public static class SystemInfo
    {
        // No graphics device exists here.
        public static bool supportsInstancing => false;
    }
}
