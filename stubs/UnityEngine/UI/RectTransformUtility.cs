// Stand-in for Unity's RectTransformUtility: the world-to-screen conversion the UI uses.
namespace UnityEngine
{
    public static class RectTransformUtility
    {
        // Without a camera the world point is taken as a screen point, as Unity does for overlay canvases.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            var screen = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(screen.x, screen.y);
        }
    }
}
