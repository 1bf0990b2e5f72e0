// Stand-in for Unity's GUIStyleState: the text colour of one style state.
namespace UnityEngine
{
    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }
    }
}
