// Stand-in for Unity's GUISkin: a set of named GUI styles.
namespace UnityEngine
{
    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle[] customStyles { get; set; } = new GUIStyle[0];

        // Unity warns and returns an empty style when the name is unknown.
        public GUIStyle GetStyle(string styleName)
        {
            foreach (var style in customStyles)
                if (style != null && string.Equals(style.name, styleName, System.StringComparison.OrdinalIgnoreCase)) return style;
            Debug.LogWarning("Unable to find style '" + styleName + "' in skin '" + name + "'");
            return new GUIStyle();
        }
    }
}
