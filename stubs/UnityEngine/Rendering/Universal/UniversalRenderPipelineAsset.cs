// Stand-in for URP's UniversalRenderPipelineAsset: pipeline settings kept as plain state, with URP's serialized field names.
namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        bool m_MainLightShadowsSupported = true;
        bool m_AdditionalLightShadowsSupported;
        bool m_SoftShadowsSupported;
        ScriptableRendererData[] m_RendererDataList = new ScriptableRendererData[0];

        public float shadowDistance { get; set; } = 50f;
        public int shadowCascadeCount { get; set; } = 1;
        public int mainLightShadowmapResolution { get; set; } = 2048;
        public int additionalLightsShadowmapResolution { get; set; } = 2048;
        public int maxAdditionalLightsCount { get; set; } = 4;
        public bool supportsHDR { get; set; } = true;
        public int msaaSampleCount { get; set; } = 1;
        public bool supportsCameraOpaqueTexture { get; set; }
        /// <summary>
        /// This stub stores any value as given, whereas URP's asset clamps renderScale into its
        /// allowed range when it is set.
        /// </summary>
        public float renderScale { get; set; } = 1f;
    }
}
