// Stands in for the web browser package's client: no browser engine can run here, so it draws nothing; it records the page it is pointed at and the size it is given.
using System;
using System.IO;
using UnityEngine;
using VoltstroStudios.UnityWebBrowser.Communication;
using VoltstroStudios.UnityWebBrowser.Core.Engines;
using VoltstroStudios.UnityWebBrowser.Shared;

namespace VoltstroStudios.UnityWebBrowser.Core
{
    [Serializable]
    public class WebBrowserClient
    {
        public Engine engine;
        public string initialUrl = "https://example.invalid/";
        public Color32 backgroundColor = new Color32(255, 255, 255, 255);
        public int windowlessFrameRate = 30;
        public int engineStartupTimeout = 7000;
        public CommunicationLayer communicationLayer;

        private Resolution resolution = new Resolution(1920, 1080);

        public FileInfo CachePath { get; set; }
        public FileInfo LogPath { get; set; }

        public bool HasInitialized { get; private set; }
        public bool ReadySignalReceived { get; private set; }
        public bool IsConnected { get; private set; }

        /// <summary>The page the browser shows (as far as it can show anything); null before Init.</summary>
        public string CurrentUrl { get; private set; }

        /// <summary>
        /// Starts the "engine": without an engine configuration or a communication layer it fails
        /// as the package does; otherwise the browser counts as up and on its initial page.
        /// </summary>
        internal void Init()
        {
            if (HasInitialized) { return; }
            if (engine == null || communicationLayer == null)
            {
                Debug.LogError("[UWB] the browser needs an engine configuration and a communication layer.");
                return;
            }
            HasInitialized = true;
            ReadySignalReceived = true;
            IsConnected = true;
            CurrentUrl = initialUrl;
            Debug.Log("[UWB] no browser can render here; the page it would show is " + CurrentUrl);
        }

        internal void Dispose()
        {
            IsConnected = false;
        }

        public void LoadUrl(string url)
        {
            if (!IsConnected) { throw new InvalidOperationException("The browser engine is not connected."); }
            if (string.IsNullOrEmpty(url)) { throw new ArgumentException("No URL given.", nameof(url)); }
            CurrentUrl = url;
            Debug.Log("[UWB] no browser can render here; the page it would show is " + CurrentUrl);
        }

        public void Resize(Resolution newResolution)
        {
            if (!IsConnected) { throw new InvalidOperationException("The browser engine is not connected."); }
            resolution = newResolution;
        }
    }
}
