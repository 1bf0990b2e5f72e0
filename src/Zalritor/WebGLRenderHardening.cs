using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace Zalritor
{
    /// <summary>
    /// WebGL-only safety pass. Strips shadow/feature work this client can't use and REPLACES materials
    /// still bound to Unity's hidden ERROR shader (or a built-in pipeline shader) with a lit one.
    ///  - Decal renderer features are switched off; the renderer list has no public accessor.
    ///  - Terrain materials drop the 8-layer, normal map, mask map and height-blend features, and
    ///    TerrainLayers[] is capped to 4.
    /// </summary>
    public static class WebGLRenderHardening
    {
#if UNITY_WEBGL || UNITY_EDITOR_LINUX || UNITY_EDITOR_WIN
        // Runs BEFORE scene load.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void ApplyBeforeSceneLoad(){}

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void ApplyAfterSceneLoad()
        {
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            ApplyNow();
        }
#endif

        public static void ApplyNow()
        {
            SuppressWaterWithoutCompute();
            ApplyPipeline();
            ApplyQuality();
            ApplyTerrains();
            ReplaceBrokenShaders();
            InstallSimpleWater();
            ApplyQualityLadder();
            RefreshEnvironmentLighting();
        }

        private static void ApplyQualityLadder()
        {
        }

        private static void RefreshEnvironmentLighting()
        {
        }

        /// <summary>Water needs compute shaders.</summary>
        public static bool WaterCanRun(bool supportsComputeShaders)
            => supportsComputeShaders;

        /// <summary>
        /// No compute -> no water. Disables the enabled water behaviours.
        /// Returns the number disabled.
        /// </summary>
        public static int DisableWaterWithoutCompute(bool supportsComputeShaders, Behaviour[] waters)
        {
            if (WaterCanRun(supportsComputeShaders) || waters == null) return 0;
            int n = 0;
            for (int i = 0; i < waters.Length; i++)
            {
                var w = waters[i];
                if (w == null || !w.enabled) continue;
                w.enabled = false;
                n++;
            }
            return n;
        }

        private static void SuppressWaterWithoutCompute()
        {
        }

        private static void InstallSimpleWater()
        {
        }

        private static void ApplyPipeline()
        {
            var asset = UniversalRenderPipeline.asset;
            if (asset == null) return;
            asset.supportsHDR = false;
            asset.msaaSampleCount = 1;
            asset.supportsCameraOpaqueTexture = false;
            asset.renderScale = Mathf.Min(asset.renderScale, 1f);
            DisableDecalFeatures(asset);
        }

        private static void DisableDecalFeatures(UniversalRenderPipelineAsset asset)
        {
            try
            {
                var field = typeof(UniversalRenderPipelineAsset).GetField("m_RendererDataList",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (field == null) return;
                var list = field.GetValue(asset) as ScriptableRendererData[];
                if (list == null) return;
                foreach (var data in list)
                {
                    if (data == null) continue;
                    var features = data.rendererFeatures;
                    if (features == null) continue;
                    for (int i = 0; i < features.Count; i++)
                    {
                        var f = features[i];
                        if (f == null) continue;
                        var n = f.GetType().Name;
                        if (n.IndexOf("Decal", System.StringComparison.OrdinalIgnoreCase) >= 0)
                            f.SetActive(false);
                    }
                }
            }
            catch (System.Exception e) { Debug.LogWarning("[WebGLRenderHardening] decal disable failed: " + e.Message); }
        }

        private static void ApplyQuality()
        {
            QualitySettings.antiAliasing = 0;
            QualitySettings.softParticles = false;
            QualitySettings.realtimeReflectionProbes = false;
        }

        private static void ApplyTerrains()
        {
            Shader.DisableKeyword("_TERRAIN_8_LAYERS");
            var terrains = Terrain.activeTerrains;
            if (terrains == null) return;
            foreach (var t in terrains)
            {
                if (t == null) continue;
                t.drawInstanced = WebGLQualityLadder.ResolveDrawInstanced(
                    t.drawInstanced, SystemInfo.supportsInstancing);
                var mat = t.materialTemplate;
                if (mat != null)
                {
                    mat.DisableKeyword("_TERRAIN_8_LAYERS");
                    mat.DisableKeyword("_NORMALMAP");
                    mat.DisableKeyword("_MASKMAP");
                    mat.DisableKeyword("_TERRAIN_BLEND_HEIGHT");
                    if (mat.HasProperty("_EnableHeightBlend"))
                        mat.SetFloat("_EnableHeightBlend", 0f);
                    if (mat.HasProperty("_EnableInstancedPerPixelNormal"))
                        mat.SetFloat("_EnableInstancedPerPixelNormal", 0f);
                }
                var tdata = t.terrainData;
                if (tdata != null && tdata.terrainLayers != null && tdata.terrainLayers.Length > 4)
                {
                    var capped = new TerrainLayer[4];
                    System.Array.Copy(tdata.terrainLayers, capped, 4);
                    tdata.terrainLayers = capped;
                }
            }
        }

        /// <summary>
        /// Any renderer still bound to Unity's hidden ERROR shader, or to a built-in pipeline
        /// shader, gets a Universal Lit. Built-in names don't exist in URP.
        /// </summary>
        private static void ReplaceBrokenShaders()
        {
            var lit = Shader.Find("Universal Render Pipeline/Simple Lit")
                   ?? Shader.Find("Universal Render Pipeline/Lit");
            if (lit == null) return;
            var renderers = Object.FindObjectsOfType<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                var r = renderers[i];
                if (r == null) continue;
                var mats = r.sharedMaterials;
                for (int m = 0; m < mats.Length; m++)
                {
                    var mat = mats[m];
                    if (mat == null || mat.shader == null) continue;
                    string n = mat.shader.name;
                    if (n == "Hidden/InternalErrorShader" || n == "Standard"
                        || n == "Standard (Specular setup)"
                        || n.StartsWith("Nature/Soft Occlusion", System.StringComparison.Ordinal)
                        || n.StartsWith("Hidden/InternalError", System.StringComparison.Ordinal))
                        mat.shader = lit;
                }
            }
        }
    }
}
