// Stand-in for Unity's EventSystem: the scene's UI event system; with no pointer input, raycasts hit nothing.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> active = new List<EventSystem>();

        // The most recently enabled event system, as Unity keeps it.
        public static EventSystem current => active.Count > 0 ? active[active.Count - 1] : null;

        public BaseInputModule currentInputModule => null;

        protected virtual void OnEnable() => active.Add(this);
        protected virtual void OnDisable() => active.Remove(this);

        // No pointer ever reaches the screen here, so nothing is hit.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults) => raycastResults.Clear();
    }
}
