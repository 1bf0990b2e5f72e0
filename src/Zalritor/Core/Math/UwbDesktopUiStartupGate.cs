/*
 * Tracks a one-shot startup attempt: TryArm succeeds only while nothing is running and neither
 * success nor a fatal failure has been recorded. A retryable failure clears Running so arming
 * works again, while MarkStarted and MarkFatal block any further arming.
 */
namespace Zalritor.Core.Math
{
    public sealed class UwbDesktopUiStartupGate
    {
        public bool BrowserStarted { get; private set; }
        public bool Running { get; private set; }
        public bool Fatal { get; private set; }
        public bool CanArm => !BrowserStarted && !Running && !Fatal;

        public bool TryArm()
        {
            if (!CanArm)
                return false;

            Running = true;
            return true;
        }

        public void MarkRetryable()
        {
            Running = false;
        }

        public void MarkStarted()
        {
            Running = false;
            BrowserStarted = true;
        }

        public void MarkFatal()
        {
            Running = false;
            Fatal = true;
        }
    }
}
