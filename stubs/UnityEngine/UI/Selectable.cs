// Stand-in for Unity's Selectable: the interactable flag and target graphic of a UI control.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        Graphic target;

        public bool interactable { get; set; } = true;

        // Unity's default target is the Image on the control's own object.
        public Graphic targetGraphic { get => target != null ? target : GetComponent<Graphic>(); set => target = value; }

        public Image image { get => targetGraphic as Image; set => target = value; }

        public virtual void Select() { }

        public virtual void OnSelect(BaseEventData eventData) { }
    }
}
