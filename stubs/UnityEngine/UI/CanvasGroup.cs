// Stand-in for Unity's CanvasGroup: alpha and input flags for a UI subtree, kept as plain state.
namespace UnityEngine
{
    public class CanvasGroup : Behaviour
    {
        float opacity = 1f;

        public float alpha { get => opacity; set => opacity = Mathf.Clamp01(value); }
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
}
