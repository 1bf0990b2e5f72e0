/*
 * In LateUpdate, once per frame, sets the colour of the first Text under the Button. That is the
 * colour the label had in Awake while the button is interactable, and disabledClr while it is not.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Zalritor.UI
{
    /// <summary>Colours a button's label: its own colour while the button is clickable, disabledClr while not.</summary>
    [RequireComponent(typeof(Button))]
    public class ButtonTextPointer : MonoBehaviour
    {
        public Color disabledClr = Color.grey;

        private Button _button;
        private Text _label;
        private Color _enabledClr;

        private void Awake()
        {
            _button = GetComponent<Button>();
            _label = GetComponentInChildren<Text>();
            // The enabled colour is read once in Awake, so any later change to the label's colour
            // from elsewhere is overwritten on the next frame.
            if (_label != null) { _enabledClr = _label.color; }
        }

        private void LateUpdate()
        {
            // Without a Text child the component does nothing.
            if (_label == null || _button == null) { return; }
            _label.color = _button.interactable ? _enabledClr : disabledClr;
        }
    }
}
