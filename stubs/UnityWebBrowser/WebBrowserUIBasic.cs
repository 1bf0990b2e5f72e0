// Stands in for the web browser package's UI component: it starts its client when it starts and shuts it down when destroyed; there is no texture to draw.
using UnityEngine;
using VoltstroStudios.UnityWebBrowser.Core;
using VoltstroStudios.UnityWebBrowser.Input;

namespace VoltstroStudios.UnityWebBrowser
{
    public class WebBrowserUIBasic : MonoBehaviour
    {
        public WebBrowserClient browserClient = new WebBrowserClient();
        public WebBrowserInputHandler inputHandler;

        private void Start()
        {
            browserClient.Init();
        }

        private void OnDestroy()
        {
            browserClient.Dispose();
        }
    }
}
