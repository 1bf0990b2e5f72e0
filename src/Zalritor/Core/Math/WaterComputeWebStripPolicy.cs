/*
 * Only web builds strip shaders: every named shader is stripped when water is absent, otherwise
 * only the shoreline foam compute shader.
 */
namespace Zalritor.Core.Math
{
    public static class WaterComputeWebStripPolicy
    {
        public const string ShorelineFoamShaderName = "KWS_ShorelineFoamParticlesCompute";

        public static bool StripAllVariants(string shaderName, bool webBuild, bool webBuildHasNoWater)
        {
            if (!webBuild || string.IsNullOrEmpty(shaderName))
                return false;

            if (webBuildHasNoWater)
                return true;

            // Exact, case-sensitive name match.
            return shaderName == ShorelineFoamShaderName;
        }
    }
}
