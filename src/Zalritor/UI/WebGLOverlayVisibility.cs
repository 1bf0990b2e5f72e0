namespace Zalritor.UI
{
    /// <summary>
    /// Tells the page whether its overlay should show for the scene being entered, so the page
    /// hides itself ahead of a scene the overlay has no screen for. The page receives
    /// {"method":"unity.ui.overlay","params":{"visible":…,"scene":…}}.
    /// </summary>
    public static class WebGLOverlayVisibility
    {
        public static void Apply(string sceneName)
        {
            Set(!ReactUiSystem.IsOverlaySuppressed(sceneName), sceneName);
        }

        public static void Hide()
        {
            Set(false, null);
        }

        private static void Set(bool visible, string sceneName)
        {
            var transport = WebGLPageTransport.s;
            if (transport == null) { return; }
            transport.Send("unity.ui.overlay",
                "{\"visible\":" + (visible ? "true" : "false") + ",\"scene\":" + SimpleJson.Quote(sceneName) + "}");
        }
    }
}
