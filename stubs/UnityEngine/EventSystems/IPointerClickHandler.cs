// Stand-in for Unity's IPointerClickHandler: a component told when the pointer clicks it (no pointer exists here).
namespace UnityEngine.EventSystems
{
    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }
}
