// Stand-in for the Input System's ButtonControl: a button that is never pressed here.
namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        public bool wasPressedThisFrame => false;
    }
}
