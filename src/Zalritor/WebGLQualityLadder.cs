// WebGL "designed downward" pass.
//
// DESIGNED ABOVE, DOWNSCALED BELOW: authored arena art stays high; the switches
// below scale that art down tier by tier for weaker/older machines. The authored assets are the
// ceiling on every platform; this only ever reduces, never invents content.
using System;
using System.Collections.Generic;

namespace Zalritor
{
    /// <summary>
    /// Maps Unity quality levels to fixed rendering budgets and pushes them into the active URP
    /// asset and every active terrain. ForTerrain multiplies a terrain's captured authored values
    /// by a tier's scales. Apply runs both the pipeline and terrain passes, and Install makes Apply
    /// rerun on every quality-level change. Shadow toggles without setters go through cached
    /// reflection. Authored terrain values are cached by instance id, so repeated Apply calls
    /// always scale from the same baseline.
    /// </summary>
    public static class WebGLQualityLadder
    {
        /// <summary>Ordered low -> high. Index == Unity quality level.</summary>
        public readonly struct Tier
        {
            public readonly int Level;
            public readonly string Name;

            // ---- MAIN (sun) shadow cascade.
            public readonly bool MainLightShadows;
            /// <summary>
            /// Written straight to the URP asset's shadowDistance; it is 0 with shadows off in
            /// Fastest.
            /// </summary>
            public readonly float ShadowDistance;
            public readonly int ShadowCascadeCount;
            public readonly int MainLightShadowmapResolution;

            // ---- ADDITIONAL lights. Independent of the main cascade.
            public readonly bool AdditionalLightShadows;
            public readonly int AdditionalLightsShadowmapResolution;
            public readonly bool SoftShadows;
            /// <summary>
            /// Written to the asset's maxAdditionalLightsCount.
            /// </summary>
            public readonly int MaxAdditionalLightsPerObject;

            // ---- Terrain detail and trees, as scales of the authored values.
            public readonly bool DrawTreesAndFoliage;
            /// <summary>
            /// Multipliers on captured authored values. A value of 0 in the two lowest tiers zeroes
            /// detail distance and density, and 1 in Fantastic leaves them as authored.
            /// </summary>
            public readonly float DetailDistanceScale;
            public readonly float DetailDensityScale;
            public readonly float TreeDistanceScale;
            public readonly float TreeBillboardDistanceScale;

            /// <summary>
            /// Purely positional arguments; each row of s_Tiers depends on this exact order.
            /// </summary>
            public Tier(int level, string name, bool mainLightShadows, float shadowDistance, int cascades,
                        int mainRes, bool additionalLightShadows, int additionalRes, bool softShadows,
                        int maxAdditionalLightsPerObject, bool drawTreesAndFoliage,
                        float detailDistanceScale, float detailDensityScale,
                        float treeDistanceScale, float treeBillboardDistanceScale)
            {
                Level = level;
                Name = name;
                MainLightShadows = mainLightShadows;
                ShadowDistance = shadowDistance;
                ShadowCascadeCount = cascades;
                MainLightShadowmapResolution = mainRes;
                AdditionalLightShadows = additionalLightShadows;
                AdditionalLightsShadowmapResolution = additionalRes;
                SoftShadows = softShadows;
                MaxAdditionalLightsPerObject = maxAdditionalLightsPerObject;
                DrawTreesAndFoliage = drawTreesAndFoliage;
                DetailDistanceScale = detailDistanceScale;
                DetailDensityScale = detailDensityScale;
                TreeDistanceScale = treeDistanceScale;
                TreeBillboardDistanceScale = treeBillboardDistanceScale;
            }
        }

        /// <summary>Authored terrain detail/tree values, captured once before any tier scaling so a
        /// second Apply() scales from the ceiling rather than compounding (Fast x Good*Fast).</summary>
        public readonly struct TerrainAuthoring
        {
            /// <summary>
            /// Values read from a terrain the first time ApplyToTerrain sees it, before any
            /// scaling.
            /// </summary>
            public readonly float DetailObjectDistance;
            public readonly float DetailObjectDensity;
            public readonly float TreeDistance;
            public readonly float TreeBillboardDistance;

            public TerrainAuthoring(float detailObjectDistance, float detailObjectDensity,
                                    float treeDistance, float treeBillboardDistance)
            {
                DetailObjectDistance = detailObjectDistance;
                DetailObjectDensity = detailObjectDensity;
                TreeDistance = treeDistance;
                TreeBillboardDistance = treeBillboardDistance;
            }
        }

        /// <summary>
        /// Final absolute values that ApplyToTerrain writes onto a terrain.
        /// </summary>
        public readonly struct TerrainBudget
        {
            public readonly bool DrawTreesAndFoliage;
            public readonly float DetailObjectDistance;
            public readonly float DetailObjectDensity;
            public readonly float TreeDistance;
            public readonly float TreeBillboardDistance;

            public TerrainBudget(bool drawTreesAndFoliage, float detailObjectDistance,
                                 float detailObjectDensity, float treeDistance, float treeBillboardDistance)
            {
                DrawTreesAndFoliage = drawTreesAndFoliage;
                DetailObjectDistance = detailObjectDistance;
                DetailObjectDensity = detailObjectDensity;
                TreeDistance = treeDistance;
                TreeBillboardDistance = treeBillboardDistance;
            }
        }

        /// <summary>The ladder, low to high.</summary>
        private static readonly Tier[] s_Tiers = {
            new Tier(0, "Fastest",    false, 0f,  1,  256, false, 256,  false, 1, false,
                     0f,   0f,   .30f, .30f),
            new Tier(1, "Simple",     true,  20f, 1,  512, false, 256,  false, 2, false,
                     0f,   0f,   .40f, .40f),
            new Tier(2, "Fast",       true,  35f, 1, 1024, false, 512,  false, 4, true,
                     .40f, .50f, .50f, .50f),
            new Tier(3, "Good",       true,  50f, 1, 1024, false, 512,  false, 4, true,
                     .60f, .70f, .70f, .70f),
            new Tier(4, "Beautiful",  true,  70f, 2, 2048, true,  1024, false, 8, true,
                     .80f, .85f, .85f, .85f),
            // The ceiling: terrain values as authored.
            new Tier(5, "Fantastic",  true, 100f, 2, 2048, true,  2048, true,  8, true,
                     1f,   1f,   1f,   1f),
        };

        /// <summary>
        /// Kept by hand alongside s_Tiers; TierFor clamps by the array length, not by this
        /// constant.
        /// </summary>
        public const int TierCount = 6;

        /// <summary>
        /// Fixed to false; ResolveTargetFrameRate takes the flag as a parameter rather than reading
        /// this.
        /// </summary>
        public static bool IsWebPlayer => false;

        /// <summary>
        /// Keyed by terrain instance id; entries last until ResetAuthoringCache clears them.
        /// </summary>
        private static readonly Dictionary<int, TerrainAuthoring> s_Authoring = new Dictionary<int, TerrainAuthoring>();

        /// <summary>Field handles on the URP asset, resolved once. The shadow support switches
        /// have no public setter, so they are written through reflection.</summary>
        private static readonly Dictionary<string, System.Reflection.FieldInfo> s_PipelineFields =
            new Dictionary<string, System.Reflection.FieldInfo>();

        public static Tier TierFor(int qualityLevel)
        {
            // Out-of-range levels clamp: -3 gives Fastest and 9 gives Fantastic.
            int level = UnityEngine.Mathf.Clamp(qualityLevel, 0, s_Tiers.Length - 1);
            return s_Tiers[level];
        }

        /// <summary>-1 (browser-paced) on WebGL, the requested rate elsewhere.</summary>
        public static int ResolveTargetFrameRate(int requested, bool isWebPlayer)
            => isWebPlayer ? -1 : requested;

        /// <summary>
        /// Instanced drawing stays on only if it was authored on and the device supports it.
        /// </summary>
        public static bool ResolveDrawInstanced(bool authored, bool supportsInstancing)
            => authored && supportsInstancing;

        /// <summary>
        /// At Good, an authored detail distance of 80 and density of 0.9 become 48 and 0.63, and a
        /// tree distance of 2000 becomes 1400. Foliage needs both the tier and the player to allow
        /// it, and density is clamped to 0..1.
        /// </summary>
        public static TerrainBudget ForTerrain(in TerrainAuthoring authored, in Tier tier, bool playerWantsFoliage)
            => new TerrainBudget(
                drawTreesAndFoliage: tier.DrawTreesAndFoliage && playerWantsFoliage,
                detailObjectDistance: authored.DetailObjectDistance * tier.DetailDistanceScale,
                detailObjectDensity: UnityEngine.Mathf.Clamp01(authored.DetailObjectDensity * tier.DetailDensityScale),
                treeDistance: authored.TreeDistance * tier.TreeDistanceScale,
                treeBillboardDistance: authored.TreeBillboardDistance * tier.TreeBillboardDistanceScale);

        private static bool s_Installed;

        /// <summary>Subscribe once.</summary>
        public static void Install()
        {
            // The flag is set before subscribing, so repeated calls add no second handler.
            if (s_Installed)
            {
                return;
            }
            s_Installed = true;
            // Unity passes the previous and new level; only the new one is used, with the player's
            // current foliage choice.
            UnityEngine.QualitySettings.activeQualityLevelChanged += OnQualityLevelChanged;
        }

        // Re-resolve from the new level.
        private static void OnQualityLevelChanged(int previous, int current)
            => Apply(current, PlayerWantsFoliage());

        /// <summary>Player's authored Trees preference. Defaults to ON when nothing has been
        /// authored yet, so a client that never opens Graphics is not punished by the ladder.</summary>
        public static bool PlayerWantsFoliage()
        {
            var panel = GraphicsPanel.s;
            // Returns true when there is no panel or it has never been used, so the tier alone
            // decides foliage.
            if (panel == null || !panel.clientHasUsedGraphicsPanel)
            {
                return true;
            }
            // Otherwise the stored "Trees" preference wins.
            return panel.GetPref("Trees");
        }

        /// <summary>
        /// Apply a tier to everything this ladder owns: the URP asset the player is rendering
        /// through, and every terrain. Idempotent.
        /// </summary>
        public static void Apply(int qualityLevel, bool playerWantsFoliage)
        {
            var tier = TierFor(qualityLevel);
            // The pipeline is updated first; a null asset is skipped inside ApplyToPipeline, and
            // the terrains are still processed.
            ApplyToPipeline(UnityEngine.Rendering.Universal.UniversalRenderPipeline.asset, in tier);

            // Only currently active terrains are scaled; terrains loaded later keep their values
            // until the next Apply.
            var terrains = UnityEngine.Terrain.activeTerrains;
            if (terrains == null)
            {
                return;
            }
            for (int i = 0; i < terrains.Length; i++)
            {
                var terrain = terrains[i];
                // Destroyed terrains can still appear in the array, so they are skipped.
                if (terrain == null)
                {
                    continue;
                }
                ApplyToTerrain(terrain, in tier, playerWantsFoliage);
            }
        }

        /// <summary>Shadow and additional-light settings from the tier. Reflected fields are
        /// resolved once and cached.</summary>
        public static void ApplyToPipeline(UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset asset,
                                           in Tier tier)
        {
            if (asset == null)
            {
                return;
            }
            asset.shadowDistance = tier.ShadowDistance;
            asset.shadowCascadeCount = tier.ShadowCascadeCount;
            asset.mainLightShadowmapResolution = tier.MainLightShadowmapResolution;
            asset.additionalLightsShadowmapResolution = tier.AdditionalLightsShadowmapResolution;
            asset.maxAdditionalLightsCount = tier.MaxAdditionalLightsPerObject;
            // These three switches have no public setter, so they are written by private field
            // name.
            SetSerializedBool(asset, "m_MainLightShadowsSupported", tier.MainLightShadows);
            SetSerializedBool(asset, "m_AdditionalLightShadowsSupported", tier.AdditionalLightShadows);
            SetSerializedBool(asset, "m_SoftShadowsSupported", tier.SoftShadows);
        }

        private static void SetSerializedBool(UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset asset,
                                              string fieldName, bool value)
        {
            System.Reflection.FieldInfo field;
            // A lookup happens once per field name; later calls reuse the cached FieldInfo.
            if (!s_PipelineFields.TryGetValue(fieldName, out field))
            {
                field = typeof(UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset).GetField(
                    fieldName,
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                // A null result is cached too, so a missing field warns once and is never looked
                // up again.
                s_PipelineFields[fieldName] = field; // negative caches too: no retry spam
                if (field == null)
                {
                    UnityEngine.Debug.LogWarning(
                        $"[WebGLQualityLadder] URP field {fieldName} not found; that switch stays as authored.");
                }
            }
            // A missing field, or one that is not a bool, leaves the authored setting untouched.
            if (field == null || field.FieldType != typeof(bool))
            {
                return;
            }
            field.SetValue(asset, value);
        }

        /// <summary>Scale one terrain against its captured authored values.</summary>
        public static void ApplyToTerrain(UnityEngine.Terrain terrain, in Tier tier, bool playerWantsFoliage)
        {
            if (terrain == null)
            {
                return;
            }
            // Whatever values a terrain holds on first sight become its baseline; later calls
            // scale from that baseline rather than from already scaled values.
            int id = terrain.GetInstanceID();
            TerrainAuthoring authored;
            if (!s_Authoring.TryGetValue(id, out authored))
            {
                authored = new TerrainAuthoring(terrain.detailObjectDistance, terrain.detailObjectDensity,
                                                terrain.treeDistance, terrain.treeBillboardDistance);
                s_Authoring[id] = authored;
            }
            // Every budget field is then copied onto the terrain, including the foliage flag.
            var budget = ForTerrain(in authored, in tier, playerWantsFoliage);
            terrain.drawTreesAndFoliage = budget.DrawTreesAndFoliage;
            terrain.detailObjectDistance = budget.DetailObjectDistance;
            terrain.detailObjectDensity = budget.DetailObjectDensity;
            terrain.treeDistance = budget.TreeDistance;
            terrain.treeBillboardDistance = budget.TreeBillboardDistance;
        }

        /// <summary>Forget captured authored values (for a new scene's terrains).</summary>
        public static void ResetAuthoringCache() => s_Authoring.Clear();
    }
}
