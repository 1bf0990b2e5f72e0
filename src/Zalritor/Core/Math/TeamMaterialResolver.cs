namespace Zalritor.Core.Math
{
    using UnityEngine;

    public static class TeamMaterialResolver
    {
        public const string BlueTeamName = "blue";

        /// <summary>
        /// Resolve which material should be applied for a tank's visible body.
        /// </summary>
        /// <param name="teamName">The tank's team comparison name.</param>
        /// <param name="blueMat">Material to use for the blue team.</param>
        /// <param name="redMat">Material to use for every other team.</param>
        public static Material Resolve(string teamName, Material blueMat, Material redMat)
        {
            // The match is exact and case-sensitive, so null, "Blue" or any other name gets
            // redMat.
            return teamName switch
            {
                BlueTeamName => blueMat,
                _ => redMat,
            };
        }

        /// <summary>
        /// <c>true</c> when the caller has a usable material instance to mutate.
        /// </summary>
        public static bool CanRecolour(Material teamMat)
        {
            // Unity's overloaded comparison also treats a destroyed material as null here.
            return teamMat != null;
        }

        /// <summary>
        /// <c>true</c> when a material's name starts with <see cref="ColorMePrefix"/>.
        /// </summary>
        public const string ColorMePrefix = "ColorMe";
        /// <summary>
        /// The prefix check is ordinal and case-sensitive; a null name returns false.
        /// </summary>
        public static bool IsColorMe(string materialName)
        {
            return materialName != null
                && materialName.StartsWith(ColorMePrefix, System.StringComparison.Ordinal);
        }
    }
}
