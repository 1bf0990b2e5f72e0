// Stand-in for Unity's BaseInputModule: the component feeding input to the event system (none is ever active here).
namespace UnityEngine.EventSystems
{
    public abstract class BaseInputModule : UIBehaviour
    {
    }
}
