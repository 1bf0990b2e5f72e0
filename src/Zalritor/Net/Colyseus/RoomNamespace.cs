/*
 * Picks a room namespace from a game version by case-insensitive substring match. The first hit in
 * air, motor, west order wins, and null or no match gives the default.
 */
namespace Zalritor.Net.Colyseus
{
    public static class RoomNamespace
    {
        public const string Default = "zalritor";

        public static string ForGameVersion(string gameVersion)
        {
            string v = (gameVersion ?? string.Empty).ToLowerInvariant();
            if (v.Contains("air")) return "airwars";
            if (v.Contains("motor")) return "motorwars";
            if (v.Contains("west")) return "westoff";
            return Default;
        }
    }
}
