// Stand-in for Unity's IPointerEnterHandler: a component told when the pointer enters it (no pointer exists here).
namespace UnityEngine.EventSystems
{
    public interface IPointerEnterHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }
}
