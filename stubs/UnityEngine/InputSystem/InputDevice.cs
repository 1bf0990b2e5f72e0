// Stand-in for the Input System's InputDevice: a connected input device (none is connected here).
namespace UnityEngine.InputSystem
{
    public abstract class InputDevice
    {
    }
}
