// Stand-in for Unity's UI ScrollRect: the vertical scroll position, shared with its scrollbar.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour
    {
        float vertical = 1f;

        public Scrollbar verticalScrollbar { get; set; }

        // 0 is the bottom and 1 the top; the scrollbar, when there is one, shows the same position.
        public float verticalNormalizedPosition
        {
            get => verticalScrollbar != null ? verticalScrollbar.value : vertical;
            set
            {
                vertical = Mathf.Clamp01(value);
                if (verticalScrollbar != null) verticalScrollbar.value = vertical;
            }
        }
    }
}
