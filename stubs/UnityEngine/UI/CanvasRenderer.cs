// Stand-in for Unity's CanvasRenderer: the component that draws a UI graphic (nothing is drawn here).
namespace UnityEngine
{
    public class CanvasRenderer : Component
    {
    }
}
