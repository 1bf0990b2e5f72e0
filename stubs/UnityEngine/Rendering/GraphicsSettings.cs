// Stand-in for Unity's GraphicsSettings: the render pipeline asset in use, set by whoever builds the project's assets.
namespace UnityEngine.Rendering
{
    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
    }
}
