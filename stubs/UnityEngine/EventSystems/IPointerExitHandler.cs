// Stand-in for Unity's IPointerExitHandler: a component told when the pointer leaves it (no pointer exists here).
namespace UnityEngine.EventSystems
{
    public interface IPointerExitHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }
}
