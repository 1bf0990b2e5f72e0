using System.Globalization;

namespace Zalritor.UI
{
    /// <summary>The lifetime combat numbers shown on the lobby profile card.</summary>
    public static class LobbyCombatStats
    {
        /// <summary>A profile with no kills, captures or deaths shows no stats row.</summary>
        public static bool HasStats(int kills, int flagsCaptured, int deaths)
        {
            return kills > 0 || flagsCaptured > 0 || deaths > 0;
        }

        /// <summary>
        /// Kills per death with two decimals ("3.14"); with no deaths yet the kills count alone.
        /// Null when there are neither kills nor deaths.
        /// </summary>
        public static string FormatKd(int kills, int deaths)
        {
            if (kills <= 0 && deaths <= 0) { return null; }
            float kd = deaths > 0 ? (float)kills / deaths : kills;
            return kd.ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
