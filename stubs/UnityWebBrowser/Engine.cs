// Stands in for the web browser package's engine configuration asset (which browser engine process to start); it carries no settings here.
using UnityEngine;

namespace VoltstroStudios.UnityWebBrowser.Core.Engines
{
    public class Engine : ScriptableObject
    {
    }
}
