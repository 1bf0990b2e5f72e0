/*
 * Decides whether the result of an earlier operation still belongs to the current session state,
 * by comparing a captured generation number and captured references with their current values.
 */
namespace Zalritor.Net.Nakama
{
    internal static class SocialOperationGuard
    {
        internal static bool IsCurrent(int capturedGeneration, object capturedSession, int currentGeneration, object currentSession)
        {
            // The operands are typed object, so == compares references: an equal but separate
            // session object counts as changed.
            return capturedGeneration == currentGeneration && capturedSession == currentSession;
        }

        internal static bool IsCurrent(int capturedGeneration, object capturedSession, object capturedSocket,
            int currentGeneration, object currentSession, object currentSocket)
        {
            // The same check, plus the captured socket must be the very same object as the current
            // one.
            return IsCurrent(capturedGeneration, capturedSession, currentGeneration, currentSession)
                && capturedSocket == currentSocket;
        }
    }
}
