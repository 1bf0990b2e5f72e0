// Stand-in for the Input System's InputAction: an action bound to a control path; no device feeds it here.
namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        public InputAction(string name = null, InputActionType type = default, string binding = null, string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
        }

        public string name { get; }

        public TValue ReadValue<TValue>() where TValue : struct => default;
    }
}
