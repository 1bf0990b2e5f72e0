/*
 * Checks the map-content rules by calling static helpers directly and comparing what they return,
 * with no engine booted. The helpers covered are the route planner's scene steps, room
 * compatibility and room-property reading, the entry gate's prefetch and retry choices, and the
 * streamed content id and group scoping. The facts share no state, so they can run in any order.
 */
using Xunit;
using Zalritor.MapContent;

namespace Zalritor.Tests.MapContent;

public class MapContentRulesTests
{
    [Fact]
    public void RoutePlansHopThroughTransitionUnlessItIsMissing()
    {
        // With the third argument true, entering goes through Transition: it is loaded, unused
        // scenes are unloaded, and then the map is loaded.
        Assert.Equal("Load(Transition), UnloadUnused, Load(M)", string.Join(", ", SceneRoutePlanner.Plan(RouteOp.Enter, "M", true).Steps));
        // With the third argument false, the plan falls back to a single direct load and flags it
        // with UsedDirectLoad.
        var direct = SceneRoutePlanner.Plan(RouteOp.Reload, "M", false);
        Assert.True(direct.UsedDirectLoad);
        Assert.Single(direct.Steps);
        // Leave always targets Lobby and ignores the map name, and Banned targets Banned even when
        // the name is null.
        Assert.Equal("Lobby", SceneRoutePlanner.Plan(RouteOp.Leave, "ignored", true).TargetScene);
        Assert.Equal("Banned", SceneRoutePlanner.Plan(RouteOp.Banned, null, true).TargetScene);
        // An empty map name yields an invalid plan rather than an exception, whereas an undefined
        // RouteOp value throws.
        Assert.False(SceneRoutePlanner.Plan(RouteOp.Enter, "", true).IsValid);
        Assert.Throws<ArgumentOutOfRangeException>(() => SceneRoutePlanner.Plan((RouteOp)99, "M", true));
        Assert.True(SceneRoutePlanner.IsRedundant("M", "M"));
        // Two empty names never count as the same scene, so that route is not skipped as
        // redundant.
        Assert.False(SceneRoutePlanner.IsRedundant("", ""));
    }

    [Theory]
    [InlineData(2, 1, "a", "b", ContentCompatResult.NetVersionMismatch)] // version is checked first
    [InlineData(999999, 1, "a", "b", ContentCompatResult.ContentIdMismatch)]
    [InlineData(null, 1, "", "b", ContentCompatResult.Compatible)]
    [InlineData(1, 1, "a", "a", ContentCompatResult.Compatible)]
    public void RoomCompatibility(int? roomNetVersion, int localNetVersion, string roomId, string localId, ContentCompatResult expected)
    {
        Assert.Equal(expected, MapContentCompat.Check(roomNetVersion, localNetVersion, roomId, localId));
    }

    [Fact]
    public void RoomListingAndPropertyReading()
    {
        Assert.False(MapContentCompat.IsRoomListable("a", "b"));
        // A room with no content id stays listable, but a room whose id differs from the local one
        // is hidden.
        Assert.True(MapContentCompat.IsRoomListable(null, "b"));
        Assert.True(MapContentCompat.TryReadInt(5L, out var five) && five == 5);
        // Whole-valued long and double values convert to int.
        Assert.True(MapContentCompat.TryReadInt(3.0, out var three) && three == 3);
        // A fractional double is rejected and leaves the out value at 0.
        Assert.False(MapContentCompat.TryReadInt(2.5, out var none));
        Assert.Equal(0, none);
        // A long just past int.MaxValue is rejected instead of wrapping.
        Assert.False(MapContentCompat.TryReadInt(int.MaxValue + 1L, out _));
        // A float is rejected even when its value is whole.
        Assert.False(MapContentCompat.TryReadInt(3f, out _));
        Assert.Null(MapContentCompat.ReadContentId(""));
        // An empty string or a value that is not a string both read as no content id.
        Assert.Null(MapContentCompat.ReadContentId(7));
    }

    [Fact]
    public void EntryGatePrefetchesOnlyAnotherStreamedMapAndRetriesTheEntryWhenOneWaits()
    {
        // A prefetch is chosen only for a streamed map other than the current scene, so the same
        // map or a built-in one returns null.
        Assert.Equal("M", MapEntryGate.PrefetchTarget("Lobby", "M", MapDelivery.Streamed));
        Assert.Null(MapEntryGate.PrefetchTarget("M", "M", MapDelivery.Streamed));
        Assert.Null(MapEntryGate.PrefetchTarget("Lobby", "M", MapDelivery.BuiltIn));
        // With no pending map name, the retry only prefetches; with a name, it resumes the entry.
        Assert.Equal(MapRetryPlan.PrefetchOnly, MapEntryGate.PlanRetry(null));
        Assert.Equal(MapRetryPlan.ResumeEntry, MapEntryGate.PlanRetry("M"));
    }

    [Fact]
    public void ContentIdIgnoresOrderDuplicatesAndEmptiesAndGroupsAreSlugScoped()
    {
        // The input holds a duplicate and an empty entry, and the expected id is a fixed string.
        Assert.Equal("s1-7e18f737311b2dc3", StreamedContentId.Compute(new[] { "b", "a", "a", "" }));
        // Input with no usable entries, or none at all, gives a null id instead of an id for the
        // empty set.
        Assert.Null(StreamedContentId.Compute(new[] { "", null }));
        Assert.Null(StreamedContentId.Compute(null));

        // A group name is the slug and the map name joined with a dot.
        Assert.Equal("eu.x", StreamedGroupScope.GroupName("eu", "x"));
        // Groups prefixed shared, groups with an empty prefix and groups under the asked slug all
        // belong, as does any group when the slug is null.
        Assert.True(StreamedGroupScope.BelongsTo("shared.x", "eu"));
        Assert.True(StreamedGroupScope.BelongsTo("eu.x", "eu"));
        Assert.False(StreamedGroupScope.BelongsTo("us.x", "eu"));
        Assert.True(StreamedGroupScope.BelongsTo(".x", "eu"));
        Assert.True(StreamedGroupScope.BelongsTo("us.x", null));
    }
}
