using Xunit;
using Zalritor.Tests.Harness;

namespace Zalritor.Tests.Lobby
{
    static class Waits
    {
        /// <summary>Steps frames until the condition holds, for up to 30 s of wall time (HTTP replies take real time on a busy machine).</summary>
        public static void Wait(this GameHarness game, Func<bool> condition, string what)
        {
            var end = DateTime.UtcNow.AddSeconds(30);
            game.Until(() => condition() || DateTime.UtcNow > end, what, int.MaxValue);
            Assert.True(condition(), "timed out waiting for " + what);
        }
    }
}
