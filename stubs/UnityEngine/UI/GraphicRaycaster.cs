// Stand-in for Unity's GraphicRaycaster: lets a canvas take pointer raycasts (no pointer exists here).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class GraphicRaycaster : UIBehaviour
    {
    }
}
