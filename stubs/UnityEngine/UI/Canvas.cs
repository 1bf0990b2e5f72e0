// Stand-in for Unity's Canvas: render mode, camera and sorting, kept as plain state.
namespace UnityEngine
{
    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";

        // Layout here is plain state with nothing to rebuild.
        public static void ForceUpdateCanvases() { }
    }
}
