/*
 * Creating a room on map index 3 needs the Canyon map downloaded, and Canyon cannot be loaded when
 * the test starts. ForcedDownloadFailure makes a download fail with the given reason. The test
 * first cancels such a failure and stays in the Lobby. It then forces a second failure and
 * retries, which opens the Garage with Canyon chosen.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Zalritor.MapContent;
using Zalritor.Tests.Harness;

namespace Zalritor.Tests.Lobby
{
    [Collection("Engine")]
    public class StreamedMapJobTests
    {
        /// <summary>Creating a room on the streamed map: a failed download is cancelled, a second one retried, then the garage opens.</summary>
        [Fact]
        public void FailedDownloadCancelledThenRetriedIntoTheGarage()
        {
            using var game = GameHarness.Guest();
            Assert.False(Application.CanStreamedLevelBeLoaded("Canyon"));

            MapContentService.ForcedDownloadFailure = "content-server-busy";
            game.Command("create-room", new { mapIndex = 3 });
            Frames.Until(() => game.State("lobby.mapDownload.state") == "\"failed\"", "the failed download");
            // The download state names the map and carries the forced reason as its failure
            // reason.
            Assert.Equal(("\"Canyon\"", "\"content-server-busy\""), (game.State("lobby.mapDownload.map"), game.State("lobby.mapDownload.reason")));
            game.Command("cancel-map-download");
            Frames.Until(() => game.State("lobby.mapDownload.state") == "\"idle\"", "the cancelled download");
            // Cancelling returns the download to idle without leaving the Lobby.
            Assert.Equal("Lobby", SceneManager.GetActiveScene().name);

            // The retry below succeeds without this being cleared, so the forced failure covers
            // one download and must be set again for this attempt.
            MapContentService.ForcedDownloadFailure = "content-server-busy";
            game.Command("create-room", new { mapIndex = 3 });
            Frames.Until(() => game.State("lobby.mapDownload.state") == "\"failed\"", "the second failed download");
            game.Command("retry-map-download");
            Frames.Until(() => SceneManager.GetActiveScene().name == "Garage", "the garage after the retried download");
            // After the retried download, Canyon can be loaded.
            Assert.True(Application.CanStreamedLevelBeLoaded("Canyon"));
            Assert.Equal("Canyon", GameData.s.choices.chosenMap.name);
        }
    }
}
