// Stand-in for the Input System's Vector2Control: a 2D control that stays at zero here.
namespace UnityEngine.InputSystem.Controls
{
    public class Vector2Control
    {
        public Vector2 ReadValue() => Vector2.zero;
    }
}
