namespace Zalritor.Core.Math
{
    using UnityEngine;

    /// <summary>
    /// ReferenceWheelIndex picks the middle wheel: 6 wheels give 3 and 5 give 2, while 0 gives 0,
    /// which is not a valid index.
    /// </summary>
    public static class TrackScrollOffset
    {
        public const string UrpAlbedoProperty = "_BaseMap";
        public const string BuiltinAlbedoProperty = "_MainTex";
        public const string NormalProperty = "_BumpMap";

        /// <summary>
        /// Compute divides by this: 500 degrees with multiplier 2 gives 500 / 1000 * 2 = 1.0.
        /// </summary>
        public const float DegreesPerOffsetUnit = 1000f;

        /// <summary>
        /// Index of the wheel whose rotation drives the global track offset.
        /// </summary>
        public static int ReferenceWheelIndex(int wheelCount) => wheelCount / 2;

        /// <summary>
        /// Compute the shared scroll-offset value for the current frame.
        /// </summary>
        public static float Compute(float referenceRotation, float scrollSpeedMultiplier)
            => referenceRotation / DegreesPerOffsetUnit * scrollSpeedMultiplier;

        /// <summary>
        /// Picks the albedo property for the material's shader (URP Lit
        /// <c>_BaseMap</c> or Standard <c>_MainTex</c>). Returns <c>null</c> when the
        /// material has neither.
        /// </summary>
        public static string ResolveAlbedoProperty(Material material)
        {
            if (material == null)
                return null;

            // URP is checked first, so a material that has both properties scrolls _BaseMap.
            if (material.HasProperty(UrpAlbedoProperty))
                return UrpAlbedoProperty;

            if (material.HasProperty(BuiltinAlbedoProperty))
                return BuiltinAlbedoProperty;

            return null;
        }

        /// <summary>
        /// Apply the shared offset to a single material's albedo (and bump map, when present).
        /// </summary>
        public static void Apply(Material material, Vector2 offset)
        {
            var albedo = ResolveAlbedoProperty(material);
            // Without an albedo property the bump map is left unscrolled, even if it exists.
            if (albedo == null)
                return;

            material.SetTextureOffset(albedo, offset);

            // The normal map gets the same offset so its bumps stay aligned with the albedo.
            if (material.HasProperty(NormalProperty))
                material.SetTextureOffset(NormalProperty, offset);
        }
    }
}
