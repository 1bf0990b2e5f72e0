// Stand-in for Unity's UIBehaviour: the MonoBehaviour every UI component derives from.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }
}
