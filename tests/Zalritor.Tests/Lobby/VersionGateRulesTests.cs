/*
 * Starts servers from PHP backend settings, altered per case, and a game against them. One test
 * checks the login panel's text when a configuration cannot be used. The other raises NewestBuild
 * while a guest is in the lobby and waits for the version gate to come up. ResetGate runs in every
 * finally because it clears static state: the bridge's gate flag and phpLogin's private
 * _forcedUpdateStarted. That state would otherwise carry into the next test in the Engine
 * collection; VersionGateJobTests calls it too.
 */
using System.Reflection;
using StandIn.Servers;
using Xunit;
using Zalritor.Tests.Harness;
using Zalritor.UI;

namespace Zalritor.Tests.Lobby
{
    [Collection("Engine")]
    public class VersionGateRulesTests
    {
        /// <summary>Configuration replies the game cannot use stop it at the login panel with their reason.</summary>
        [Theory]
        [InlineData("another key", "Cannot connect!\nContact: support@studio.example\nCause: Unsupported multiplayer configuration")]
        [InlineData("no IV", "The server has no 16-byte network configuration IV")]
        [InlineData("newer build, no zip", "A required update is available.\nYou are on version: 100\nPlease download version: 101")]
        public void UnusableConfigurationStopsAtTheLoginPanel(string server, string shown)
        {
            var php = PhpBackendSettings.Load();
            // The key is replaced by a different 32-byte one, so the game cannot use the server's
            // configuration.
            if (server == "another key") php.Key = new byte[32];
            if (server == "no IV") php.Iv = null;
            // A newer build with no UpdateZip set gives a gate that only tells the player which
            // version to download.
            if (server == "newer build, no zip") php.NewestBuild = 101;
            try
            {
                using var servers = StandInServers.Start("http://127.0.0.1:0", php);
                using var game = GameHarness.SignedOut(servers);
                // The panel text is read directly; Contains allows text around the expected
                // message.
                Frames.Until(() => LoginPanel.s.txtInfo.text.Contains(shown), "'" + shown + "'");
                Assert.NotEqual("true", game.State("auth.logged"));
            }
            finally
            {
                ResetGate();
            }
        }

        /// <summary>A build deployed while the player is in the lobby raises the gate at the next minute's check.</summary>
        [Fact]
        public void InSessionWatchRaisesTheGateForANewerBuild()
        {
            var php = PhpBackendSettings.Load();
            try
            {
                using var servers = StandInServers.Start("http://127.0.0.1:0", php);
                using var game = GameHarness.Guest(servers);
                Assert.Equal("false", game.State("auth.versionGate.required"));
                // Raised after the guest is already signed in, so only the in-session check can
                // notice it.
                php.NewestBuild = 101;
                Frames.Until(() => game.State("auth.versionGate.required") == "true", "the gate");
                Assert.Contains("\"newestVersion\":101", game.State("auth.versionGate"));
            }
            finally
            {
                ResetGate();
            }
        }

        internal static void ResetGate()
        {
            LobbyUIBridge.SetVersionGate(false);
            // The field is private and static, so it is set by reflection with a null target.
            typeof(phpLogin).GetField("_forcedUpdateStarted", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }
    }
}
