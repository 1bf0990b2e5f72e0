// Stand-in for Unity's ScriptableRenderContext: the render pipeline's command context (nothing renders here).
namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext
    {
    }
}
