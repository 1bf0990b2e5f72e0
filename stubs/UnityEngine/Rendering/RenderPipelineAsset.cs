// Stand-in for Unity's RenderPipelineAsset: the settings asset of a render pipeline.
namespace UnityEngine.Rendering
{
    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }
}
