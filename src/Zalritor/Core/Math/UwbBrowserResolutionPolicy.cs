namespace Zalritor.Core.Math
{
    using System;

    public static class UwbBrowserResolutionPolicy
    {
        // 0 sentinel = "do not clamp this axis".
        public const int Uncapped = 0;
        public const int DefaultMaxWidth = Uncapped;
        public const int DefaultMaxHeight = Uncapped;
        /// <summary>
        /// Any cap below this counts as uncapped, so a cap of 100 or -5 acts like 0.
        /// </summary>
        public const int MinSide = 320;

        /// <summary>
        /// Resolves the final internal viewport with the optional max-size clamp.
        /// </summary>
        public static (int width, int height) ComputeInternalResolution(
            int windowWidth,
            int windowHeight,
            int maxWidth = Uncapped,
            int maxHeight = Uncapped)
        {
            // Window sizes below 320, including zero or negative ones, are raised to 320 before
            // any cap applies.
            var desiredWidth = Math.Max(MinSide, windowWidth);
            var desiredHeight = Math.Max(MinSide, windowHeight);

            if (maxWidth < MinSide && maxHeight < MinSide)
                return (desiredWidth, desiredHeight);

            var widthOver = maxWidth >= MinSide && desiredWidth > maxWidth;
            var heightOver = maxHeight >= MinSide && desiredHeight > maxHeight;
            // The size comes back unchanged unless an active cap is actually exceeded.
            if ((maxWidth < MinSide || !widthOver) && (maxHeight < MinSide || !heightOver))
                return (desiredWidth, desiredHeight);

            // Uniform scale to fit within both caps (or whichever cap is active).
            var scaleX = maxWidth >= MinSide ? (float)maxWidth / desiredWidth : float.PositiveInfinity;
            var scaleY = maxHeight >= MinSide ? (float)maxHeight / desiredHeight : float.PositiveInfinity;
            // Both axes share the smaller scale: 1920x1080 with maxWidth 1280 gives 0.667 and a
            // result of 1280x720.
            var scale = Math.Min(scaleX, scaleY);

            // The floor is applied again after scaling, so 4000x400 with maxWidth 1000 gives
            // 1000x320 and the aspect ratio is lost.
            desiredWidth = Math.Max(MinSide, (int)Math.Round(desiredWidth * scale));
            desiredHeight = Math.Max(MinSide, (int)Math.Round(desiredHeight * scale));
            return (desiredWidth, desiredHeight);
        }

        /// <summary>
        /// Reads <c>UWB_BROWSER_MAX_WIDTH</c> / <c>UWB_BROWSER_MAX_HEIGHT</c> from an environment
        /// accessor. Returns <see cref="Uncapped"/> for any axis that is unset, blank, non-numeric,
        /// or below <see cref="MinSide"/>.
        /// </summary>
        public static (int maxWidth, int maxHeight) ReadMaxFromEnvironment(Func<string, string> getEnv)
        {
            if (getEnv == null)
                throw new ArgumentNullException(nameof(getEnv));

            var w = TryParsePositive(getEnv("UWB_BROWSER_MAX_WIDTH"), Uncapped);
            var h = TryParsePositive(getEnv("UWB_BROWSER_MAX_HEIGHT"), Uncapped);
            return (w, h);
        }

        private static int TryParsePositive(string value, int fallback)
        {
            // A null, blank or non-numeric value fails TryParse; a value below MinSide also falls
            // back.
            if (!int.TryParse(value, out var parsed) || parsed < MinSide)
                return fallback;
            return parsed;
        }
    }
}
