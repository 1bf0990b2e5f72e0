// Stand-in for Unity's UI Scrollbar: a scroll position from 0 to 1.
namespace UnityEngine.UI
{
    public class Scrollbar : Selectable
    {
        float position;

        public float value { get => position; set => position = Mathf.Clamp01(value); }
    }
}
