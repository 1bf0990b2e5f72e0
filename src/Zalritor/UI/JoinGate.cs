namespace Zalritor.UI
{
    /// <summary>The client-side level check before joining a room with a minimum level.</summary>
    public static class JoinGate
    {
        public static bool IsBlockedByLevel(int currentLevel, int minLevel)
        {
            return currentLevel < minLevel;
        }
    }
}
