// Stand-in for Unity's RenderSettings: scene lighting settings kept as plain state.
namespace UnityEngine
{
    public static class RenderSettings
    {
        public static bool fog { get; set; }
    }
}
