// Stands in for the web browser package's base of the channels between the game and the browser engine process.
using UnityEngine;

namespace VoltstroStudios.UnityWebBrowser.Communication
{
    public abstract class CommunicationLayer : ScriptableObject
    {
    }
}
