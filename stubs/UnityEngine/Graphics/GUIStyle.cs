// Stand-in for Unity's GUIStyle: a named style and its normal text colour.
namespace UnityEngine
{
    public sealed class GUIStyle
    {
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }
}
