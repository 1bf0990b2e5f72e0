using Colyseus.Schema;
using UnityEngine;

namespace Zalritor.Net.Colyseus
{
    /// <summary>
    /// Disconnects the shared <see cref="ColyseusProvider"/> when the application quits.
    /// </summary>
    public class ColyseusProviderHost : MonoBehaviour
    {
        internal ColyseusProvider Provider { get; set; }

        private void OnApplicationQuit()
        {
            // A null Provider is skipped, and any exception from Disconnect is swallowed because
            // the application is already quitting.
            try { Provider?.Disconnect(); }
            catch { /* nothing we can do at exit */ }
        }
    }
}
