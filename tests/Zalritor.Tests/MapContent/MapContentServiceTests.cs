/*
 * Drives the map content service against a booted engine and the in-process content servers. It
 * covers availability from the build or the catalog, the enter, leave and banned scene routes,
 * newer requests superseding pending ones, and routes refused before any scene change. xUnit
 * creates a new class instance for each test, so the constructor reboots the engine every time,
 * while the fixture's servers and temporary folder are shared by the whole class. Each operation
 * is advanced by running frames until it reports done.
 */
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;
using Zalritor.MapContent;
using Zalritor.Tests.Harness;

namespace Zalritor.Tests.MapContent;

/// <summary>
/// Being in the Engine collection keeps these tests from running in parallel with other tests that
/// drive the same global engine.
/// </summary>
[Collection("Engine")]
public class MapContentServiceTests : IClassFixture<ContentFixture>
{
    const string Canyon = ContentFixture.StreamedMap;

    public MapContentServiceTests(ContentFixture content) => content.Boot();

    /// <summary>
    /// Finish runs frames until the operation is done; the label names what was being waited for.
    /// </summary>
    static void Finish(MapContentOperation op) => Frames.Until(() => op.IsDone, "the operation");

    [Fact]
    public void BuiltInMapsAreJudgedByTheBuildAndStreamedMapsByTheCatalog()
    {
        Assert.Equal(MapAvailabilityStatus.Available, MapContentService.GetAvailability("Arena", MapDelivery.BuiltIn));
        // A built-in map is judged by the registered scenes, so an unregistered name is reported
        // as not in the build.
        Assert.Equal(MapAvailabilityStatus.NotInBuild, MapContentService.GetAvailability("Nowhere", MapDelivery.BuiltIn));

        // The first streamed query starts the catalog load; the map is offered while it runs.
        Assert.True(MapAvailability.IsOffered(MapContentService.GetAvailability(Canyon, MapDelivery.Streamed)));
        Frames.Until(() => MapContentService.Catalog.State == StreamedCatalogState.Ready, "the catalog");
        Assert.Equal(MapAvailabilityStatus.Available, MapContentService.GetAvailability(Canyon, MapDelivery.Streamed));
        // Once the catalog is ready, a map that is only built in is reported as not in the catalog
        // when it is asked for as streamed.
        Assert.Equal(MapAvailabilityStatus.NotInCatalog, MapContentService.GetAvailability("Arena", MapDelivery.Streamed));

        var bundle = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "content", "bundles", "shared.canyon.json"));
        // The expected content id is derived from the shipped bundle file: its SHA-256 digest as
        // lowercase hex, passed to Compute as the only entry.
        var hash = Convert.ToHexString(SHA256.HashData(bundle)).ToLowerInvariant();
        Assert.Equal(StreamedContentId.Compute(new[] { hash }), MapContentService.GetContentId(Canyon, MapDelivery.Streamed));
    }

    [Fact]
    public void EnteringGoesThroughTransitionThenLeaveAndBannedRoute()
    {
        var loads = new List<string>();
        // Every scene load is recorded by name, so the test can check that Transition loads before
        // the map.
        SceneManager.sceneLoaded += (scene, _) => loads.Add(scene.name);

        var enter = MapContentService.Enter(Canyon, MapDelivery.Streamed);
        Finish(enter);
        Assert.True(enter.Succeeded, enter.Error);
        Assert.Equal(new[] { "Transition", Canyon }, loads);
        // After entering, the map is both the active scene and the one the service holds as
        // resident.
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
        // Asking again for a route that is still pending returns the same operation object instead
        // of starting another.
        var first = MapContentService.Enter("Arena");
        var pending = MapContentService.Enter(Canyon, MapDelivery.Streamed);
        Assert.Same(first, MapContentService.Enter("Arena"));
        Assert.Same(pending, MapContentService.Enter(Canyon, MapDelivery.Streamed));

        // A later Leave marks the pending streamed entry Superseded at once, before any frame
        // runs; the first Arena entry still completes successfully.
        var newer = MapContentService.Leave();
        Assert.Equal(MapContentStatus.Superseded, pending.Status);
        Finish(newer);
        Assert.True(first.Succeeded && newer.Succeeded);
        Assert.Equal("Lobby", SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void RoutesThatCannotRunFailBeforeAnySceneChange()
    {
        // An unknown built-in map and an empty name both fail immediately, without waiting for
        // frames.
        Assert.Equal(MapContentStatus.NotInBuild, MapContentService.Enter("Nowhere").Status);
        Assert.Equal(MapContentStatus.Failed, MapContentService.Enter("").Status);
        Finish(MapContentService.Ensure(Canyon, MapDelivery.Streamed)); // catalog loaded
        // The refusal carries both a status and an error code, and the active scene is still Lobby
        // afterwards.
        Assert.Equal((MapContentStatus.NotInCatalog, "map-not-in-catalog"),
            (MapContentService.Ensure("Arena", MapDelivery.Streamed).Status, MapContentService.Ensure("Arena", MapDelivery.Streamed).Error));
        Assert.Equal("Lobby", SceneManager.GetActiveScene().name);
    }
}
