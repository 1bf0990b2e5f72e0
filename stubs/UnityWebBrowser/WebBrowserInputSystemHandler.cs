// Stands in for the web browser package's Input System handler: it holds the pointer and scroll actions, and since the browser image is never drawn here the pointer is never over it.
using UnityEngine;
using UnityEngine.InputSystem;

namespace VoltstroStudios.UnityWebBrowser.Input
{
    public class WebBrowserInputSystemHandler : WebBrowserInputHandler
    {
        public InputAction pointPosition;
        public InputAction scrollInput;

        /// <summary>The pointer's position on the browser image: its origin, as nothing is drawn to point at.</summary>
        public override Vector2 GetCursorPos()
        {
            return Vector2.zero;
        }
    }
}
