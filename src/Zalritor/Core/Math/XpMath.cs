namespace Zalritor.Core.Math
{
    public static class XpMath
    {
        /// <summary>
        /// (diff &gt; 0) → -diff (penalty for killing down the rank ladder)
        /// (diff &lt; 0) → -diff * 5 (bonus for killing up)
        /// (diff = 0) → 0
        /// </summary>
        public static int LevelDiffBonus(int killerLevel, int victimLevel)
        {
            // For killer 10 and victim 7 the result is -3; for killer 7 and victim 10 it is 3 * 5
            // = 15.
            var diff = killerLevel - victimLevel;
            if (diff > 0)
                return -diff;
            if (diff < 0)
                return -diff * 5;
            return 0;
        }
    }
}
