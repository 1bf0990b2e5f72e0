// Stand-in for Unity's UI Image: the sprite shown and how much of it is filled, kept as plain state.
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        float fill = 1f;

        public Sprite sprite { get; set; }

        // Clamped to 0..1 as Unity does.
        public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
    }
}
