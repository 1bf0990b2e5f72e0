// Stands in for the web browser package's input handler base: where the pointer is over the browser image.
using UnityEngine;

namespace VoltstroStudios.UnityWebBrowser.Input
{
    public abstract class WebBrowserInputHandler : ScriptableObject
    {
        public abstract Vector2 GetCursorPos();
    }
}
