// Stand-in for Unity's UI RawImage: the texture shown, kept as plain state.
namespace UnityEngine.UI
{
    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }
}
