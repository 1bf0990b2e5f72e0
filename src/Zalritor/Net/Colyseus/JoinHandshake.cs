/*
 * Decides each check of a multiplayer join whether to go on, keep waiting for the local player, or
 * fail after ten seconds.
 */
namespace Zalritor.Net.Colyseus
{
    public static class JoinHandshake
    {
        public const float LocalPlayerTimeoutSeconds = 10f;
        public const string TimeoutCause = "JoinHandshakeTimeout";
        public const string NoLocalPlayerCause = "NoLocalPlayerAtSpawn";

        public enum Step
        {
            Proceed,
            Wait,
            Fail
        }

        public static Step Next(bool hasLocalPlayer, float secondsWaited)
        {
            if (hasLocalPlayer) return Step.Proceed;
            // The timeout is inclusive: at exactly 10 seconds waited the step is Fail, and at 9.9
            // it is still Wait.
            return secondsWaited >= LocalPlayerTimeoutSeconds ? Step.Fail : Step.Wait;
        }

        public static bool CanSpawnLocalPlayer(bool isMultiplayer, bool hasLocalPlayer)
        {
            return !isMultiplayer || hasLocalPlayer;
        }
    }
}
