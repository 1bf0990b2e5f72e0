// Stand-in for URP's UniversalRenderPipeline: the URP asset in use, if the pipeline is URP.
namespace UnityEngine.Rendering.Universal
{
    public static class UniversalRenderPipeline
    {
        public static UniversalRenderPipelineAsset asset => GraphicsSettings.defaultRenderPipeline as UniversalRenderPipelineAsset;
    }
}
