// Stand-in for Unity's UI InputField: the text typed, onValueChanged when it changes, onEndEdit when editing ends.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        string value = "";

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        // Keyboard focus, which only the calls below give or take (no keyboard types here).
        public bool isFocused { get; private set; }

        public void ActivateInputField() => isFocused = interactable && isActiveAndEnabled;

        // Ending the edit raises onEndEdit with the text, as Unity does.
        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(text);
        }

        public string text
        {
            get => value;
            set
            {
                var next = value ?? "";
                if (this.value == next) return;
                this.value = next;
                onValueChanged.Invoke(next);
            }
        }
    }
}
