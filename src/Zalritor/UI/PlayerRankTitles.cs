namespace Zalritor.UI
{
    /// <summary>The rank title shown under the player's level: a new title every four levels.</summary>
    public static class PlayerRankTitles
    {
        private static readonly string[] Titles =
        {
            "Recruit", "Private", "Corporal", "Sergeant", "Staff Sergeant", "Lieutenant",
            "Captain", "Major", "Colonel", "General", "Field Marshal",
        };

        /// <summary>Levels 0-3 give "Recruit", 4-7 "Private", …, 40 and up "Field Marshal".</summary>
        public static string ForLevel(int level)
        {
            var index = level < 0 ? 0 : level / 4;
            return Titles[index >= Titles.Length ? Titles.Length - 1 : index];
        }
    }
}
