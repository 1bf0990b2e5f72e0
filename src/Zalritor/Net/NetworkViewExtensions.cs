/*
 * Extension lookup of a GameObject's NetworkView, null when the object lacks one.
 */
using UnityEngine;

namespace Zalritor.Net
{
    public static class NetworkViewExtensions
    {
        /// <summary>The object's NetworkView, or null.</summary>
        public static NetworkView GetNetworkView(this GameObject gameObject) => gameObject.GetComponent<NetworkView>();
    }
}
