using UnityEngine.StandIn;
using Xunit;

namespace Zalritor.Tests.Harness
{
    public static class Frames
    {
        /// <summary>
        /// Steps frames of <paramref name="dt"/> game seconds, each followed by a 4 ms sleep so network
        /// replies arrive within a few frames of game time, until <paramref name="condition"/> holds;
        /// fails the test after <paramref name="seconds"/> of wall time.
        /// </summary>
        public static void Until(Func<bool> condition, string what, float dt = 1f / 60f, double seconds = 30)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out waiting for " + what);
                Engine.Step(1, dt);
                Thread.Sleep(4);
            }
        }
    }
}
