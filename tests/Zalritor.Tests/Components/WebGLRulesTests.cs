/*
 * Checks the quality ladder's pure rules and the WebGL water pass: tier clamping, terrain values
 * scaled from cached authored values, frame pacing, instanced drawing, and stopping water
 * behaviours when there are no compute shaders.
 */
using UnityEngine;
using Xunit;

namespace Zalritor.Tests.Components
{
    /// <summary>The quality ladder's and the WebGL pass's public rules (this desktop build runs the ladder only).</summary>
    [Collection("Engine")]
    public class WebGLRulesTests
    {
        [Fact]
        public void TheLadderClampsLevelsScalesTerrainFromItsAuthoredValuesAndPacesFramesOnlyOffTheWeb()
        {
            // Levels are clamped, so 99 gives the top tier (TierCount - 1) and -1 gives the lowest
            // tier, "Fastest".
            Assert.Equal(WebGLQualityLadder.TierCount, WebGLQualityLadder.TierFor(99).Level + 1);
            Assert.Equal("Fastest", WebGLQualityLadder.TierFor(-1).Name);

            var authored = new WebGLQualityLadder.TerrainAuthoring(80, 1.5f, 1000, 200);
            // At tier 3, detail distance 80 becomes 48, density 1.5 is capped at 1, and tree
            // distance 1000 becomes 700.
            var good = WebGLQualityLadder.ForTerrain(authored, WebGLQualityLadder.TierFor(3), true);
            Assert.Equal(48f, good.DetailObjectDistance, 3);
            Assert.Equal(1f, good.DetailObjectDensity); // 1.5 * 0.7 clamps to 1
            Assert.Equal(700f, good.TreeDistance, 3);
            Assert.True(good.DrawTreesAndFoliage);
            // Trees and foliage are drawn only when the flag allows them, and tier 1 turns them
            // off even when it does.
            Assert.False(WebGLQualityLadder.ForTerrain(authored, WebGLQualityLadder.TierFor(3), false).DrawTreesAndFoliage);
            Assert.False(WebGLQualityLadder.ForTerrain(authored, WebGLQualityLadder.TierFor(1), true).DrawTreesAndFoliage);

            var terrain = new GameObject("Terrain").AddComponent<Terrain>();
            WebGLQualityLadder.ApplyToTerrain(terrain, WebGLQualityLadder.TierFor(2), true);
            WebGLQualityLadder.ApplyToTerrain(terrain, WebGLQualityLadder.TierFor(3), true);
            Assert.Equal(48f, terrain.detailObjectDistance, 3); // 80 * 0.6, not 80 * 0.4 * 0.6
            // Clears the cached authored values so later terrains are read fresh.
            WebGLQualityLadder.ResetAuthoringCache();

            // A target of 60 is kept off the web and becomes -1 on it. Instanced drawing needs
            // both inputs to be true.
            Assert.Equal(60, WebGLQualityLadder.ResolveTargetFrameRate(60, false));
            Assert.Equal(-1, WebGLQualityLadder.ResolveTargetFrameRate(60, true));
            Assert.False(WebGLQualityLadder.ResolveDrawInstanced(true, false));
            Assert.False(WebGLQualityLadder.ResolveDrawInstanced(false, true));
        }

        [Fact]
        public void WaterRunsOnlyWithComputeShadersAndOtherwiseItsEnabledBehavioursStop()
        {
            // A null entry and a disabled water are included. Only the one enabled water is
            // stopped and counted when compute is missing.
            var waters = new Behaviour[] { new GameObject("A").AddComponent<KWS.WaterSystem>(), new GameObject("B").AddComponent<KWS.WaterSystem>(), null };
            waters[1].enabled = false;
            Assert.Equal(0, WebGLRenderHardening.DisableWaterWithoutCompute(true, waters));
            Assert.True(waters[0].enabled);
            Assert.Equal(1, WebGLRenderHardening.DisableWaterWithoutCompute(false, waters));
            Assert.False(waters[0].enabled);
        }
    }
}
