namespace Zalritor.UI.Modal
{
    /// <summary>
    /// Whether gameplay keys should be ignored right now: a modal that blocks gameplay input is
    /// open, or the player is typing into chat.
    /// </summary>
    public static class GameplayInputGate
    {
        public static bool IsBlockedForCurrentGame =>
            UiModalScope.AnyBlockingGameplayInput || (Game.s != null && Game.s.isChatFocused);
    }
}
