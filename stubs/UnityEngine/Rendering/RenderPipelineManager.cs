// Stand-in for Unity's RenderPipelineManager: pipeline render events, never raised since nothing renders.
using System;

namespace UnityEngine.Rendering
{
    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
    }
}
