using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;
using Zalritor.MapContent;

namespace Zalritor.Tests.MapContent;

[Collection("Engine")]
public class MapContentServiceTests : IClassFixture<ContentFixture>
{
    const string Canyon = ContentFixture.StreamedMap;

    public MapContentServiceTests(ContentFixture content) => content.Boot();

    // Generous frame budgets: real HTTP to the in-process servers may be slow on a busy machine.
    static void Finish(MapContentOperation op) => Assert.True(Engine.StepUntil(() => op.IsDone, 20000), "operation did not finish");

    [Fact]
    public void BuiltInMapsAreJudgedByTheBuildAndStreamedMapsByTheCatalog()
    {
        Assert.Equal(MapAvailabilityStatus.Available, MapContentService.GetAvailability("Arena", MapDelivery.BuiltIn));
        Assert.Equal(MapAvailabilityStatus.NotInBuild, MapContentService.GetAvailability("Nowhere", MapDelivery.BuiltIn));

        // The first streamed query starts the catalog load; the map is offered while it runs.
        Assert.True(MapAvailability.IsOffered(MapContentService.GetAvailability(Canyon, MapDelivery.Streamed)));
        Assert.True(Engine.StepUntil(() => MapContentService.Catalog.State == StreamedCatalogState.Ready, 20000));
        Assert.Equal(MapAvailabilityStatus.Available, MapContentService.GetAvailability(Canyon, MapDelivery.Streamed));
        Assert.Equal(MapAvailabilityStatus.NotInCatalog, MapContentService.GetAvailability("Arena", MapDelivery.Streamed));

        var bundle = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "content", "bundles", "shared.canyon.json"));
        var hash = Convert.ToHexString(SHA256.HashData(bundle)).ToLowerInvariant();
        Assert.Equal(StreamedContentId.Compute(new[] { hash }), MapContentService.GetContentId(Canyon, MapDelivery.Streamed));
    }

    [Fact]
    public void StreamedMapDownloadsThenItsSceneCanLoad()
    {
        Assert.False(Application.CanStreamedLevelBeLoaded(Canyon));
        var phases = new List<MapDownloadPhase>();
        MapContentService.DownloadState.Changed += () => phases.Add(MapContentService.DownloadState.Phase);

        var op = MapContentService.Ensure(Canyon, MapDelivery.Streamed);
        Finish(op);

        Assert.Equal(MapContentStatus.Succeeded, op.Status);
        Assert.Equal(1f, op.Progress);
        Assert.True(Application.CanStreamedLevelBeLoaded(Canyon));
        Assert.Equal(MapDownloadPhase.Downloading, phases[0]);
        Assert.Equal(MapDownloadPhase.Idle, MapContentService.DownloadState.Phase);
        Assert.Equal("Lobby", SceneManager.GetActiveScene().name); // a prefetch switches no scene
    }

    [Fact]
    public void FailedDownloadIsRecordedThenRetriedThenCancelled()
    {
        var state = MapContentService.DownloadState;
        MapContentService.ForcedDownloadFailure = "content-server-busy";
        var op = MapContentService.Ensure(Canyon, MapDelivery.Streamed);
        Finish(op);
        Assert.Equal((MapContentStatus.Failed, "content-server-busy"), (op.Status, op.Error));
        Assert.Equal((MapDownloadPhase.Failed, "content-server-busy", 1, true), (state.Phase, state.Reason, state.Attempt, state.CanRetry));
        Assert.False(Application.CanStreamedLevelBeLoaded(Canyon));

        var attempts = new List<int>();
        state.Changed += () => attempts.Add(state.Attempt);
        var retry = MapContentService.RetryDownload();
        Finish(retry);
        Assert.True(retry.Succeeded);
        Assert.Equal(2, attempts[0]);
        Assert.True(Application.CanStreamedLevelBeLoaded(Canyon));

        MapContentService.ForcedDownloadFailure = "content-server-busy";
        Finish(MapContentService.Ensure(Canyon, MapDelivery.Streamed));
        Assert.True(state.Dismiss()); // the banner's cancel
        Assert.Equal(MapDownloadPhase.Idle, state.Phase);
        Assert.Null(MapContentService.RetryDownload());
    }

    [Fact]
    public void EnteringGoesThroughTransitionThenLeaveAndBannedRoute()
    {
        var loads = new List<string>();
        SceneManager.sceneLoaded += (scene, _) => loads.Add(scene.name);

        var enter = MapContentService.Enter(Canyon, MapDelivery.Streamed);
        Finish(enter);
        Assert.True(enter.Succeeded, enter.Error);
        Assert.Equal(new[] { "Transition", Canyon }, loads);
        Assert.Equal((Canyon, Canyon), (SceneManager.GetActiveScene().name, MapContentService.ResidentScene));
        Assert.True(MapContentService.HoldsStreamedScene);

        var leave = MapContentService.Leave();
        Finish(leave);
        Assert.True(leave.Succeeded);
        Assert.Equal("Lobby", SceneManager.GetActiveScene().name);
        Assert.Null(MapContentService.ResidentScene);
        Assert.False(MapContentService.HoldsStreamedScene); // released once Transition replaced it

        var banned = MapContentService.Banned();
        Finish(banned);
        Assert.Equal("Banned", SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void NewerRequestSupersedesThePendingRoute()
    {
        var first = MapContentService.Enter("Arena");
        var pending = MapContentService.Enter(Canyon, MapDelivery.Streamed);
        Assert.Same(first, MapContentService.Enter("Arena"));
        Assert.Same(pending, MapContentService.Enter(Canyon, MapDelivery.Streamed));

        var newer = MapContentService.Leave();
        Assert.Equal(MapContentStatus.Superseded, pending.Status);
        Finish(newer);
        Assert.True(first.Succeeded && newer.Succeeded);
        Assert.Equal("Lobby", SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void RoutesThatCannotRunFailBeforeAnySceneChange()
    {
        Assert.Equal(MapContentStatus.NotInBuild, MapContentService.Enter("Nowhere").Status);
        Assert.Equal(MapContentStatus.Failed, MapContentService.Enter("").Status);
        Finish(MapContentService.Ensure(Canyon, MapDelivery.Streamed)); // catalog loaded
        Assert.Equal((MapContentStatus.NotInCatalog, "map-not-in-catalog"),
            (MapContentService.Ensure("Arena", MapDelivery.Streamed).Status, MapContentService.Ensure("Arena", MapDelivery.Streamed).Error));
        Assert.Equal("Lobby", SceneManager.GetActiveScene().name);
    }
}
