/*
 * Tests how SessionLifecycleService moves between running, frozen, ending, confirmed and cancelled
 * states, and the session-boundary rows it writes along the way. A requested end freezes the
 * session and stores a provisional boundary pointing at a snapshot; confirming makes it findable
 * by the next start, while cancelling thaws the session and records the boundary as cancelled. A
 * fake clock makes CreatedAt and ConfirmedAt exactly comparable.
 */
using ProjectDesk.Application.Lifecycle;
using ProjectDesk.Application.Services;
using ProjectDesk.Domain.Enums;
using ProjectDesk.Infrastructure.Sqlite;

namespace ProjectDesk.Tests.Application;

public sealed class SessionLifecycleTests
{
    /// <summary>
    /// A fixed instant lets the stored timestamps be compared exactly.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2025, 3, 10, 18, 0, 0, TimeSpan.Zero);

    [Fact]
    public async Task Confirmed_end_is_found_at_the_next_start_with_the_latest_snapshot()
    {
        var graph = new TestGraph();
        await graph.SaveSnapshotAsync(T0.AddHours(-2));
        // The later snapshot, five minutes before T0, is the one the boundary is expected to point
        // at.
        var latest = await graph.SaveSnapshotAsync(T0.AddMinutes(-5));
        var clock = new FakeSystemClock(T0);
        var lifecycle = new SessionLifecycleService(graph.SessionBoundaries, clock, graph.Snapshots);

        // No snapshot id is passed here; the assertion below shows the latest stored snapshot is
        // recorded.
        var requested = await lifecycle.RequestEndAsync("Logoff");
        Assert.Equal((SessionLifecycleState.EndingRequested, true, requested.Id),
            (lifecycle.State, lifecycle.IsFrozen, lifecycle.ActiveBoundaryId));
        // A requested end is only provisional: the next start does not activate it yet.
        Assert.Null(await graph.SessionBoundaries.GetLatestUnconsumedConfirmedAsync());

        // Advancing three seconds makes ConfirmedAt differ from CreatedAt.
        clock.Advance(TimeSpan.FromSeconds(3));
        await lifecycle.ConfirmEndAsync();
        Assert.Equal((SessionLifecycleState.ConfirmedEnded, true), (lifecycle.State, lifecycle.IsFrozen));

        // The next start opens the same file anew.
        var nextStart = new SessionBoundaryRepository(new SqliteConnectionFactory(graph.Connections.DatabasePath));
        var found = await nextStart.GetLatestUnconsumedConfirmedAsync();
        Assert.Equal((requested.Id, SessionBoundaryKind.Confirmed, latest.Id, "Logoff", T0, T0.AddSeconds(3)),
            (found!.Id, found.Kind, found.SnapshotId, found.Reason, found.CreatedAt, found.ConfirmedAt));
    }

    [Fact]
    public async Task Cancelled_end_thaws_the_session_and_is_never_activated()
    {
        var graph = new TestGraph();
        var expected = Guid.NewGuid();
        var lifecycle = new SessionLifecycleService(graph.SessionBoundaries, new FakeSystemClock(T0), graph.Snapshots);

        // An explicit snapshot id is stored as given, even though no such snapshot exists.
        var requested = await lifecycle.RequestEndAsync("Shutdown", expected);
        await lifecycle.CancelEndAsync();

        // Cancelling also clears the active boundary id.
        Assert.Equal((SessionLifecycleState.Cancelled, false, (Guid?)null),
            (lifecycle.State, lifecycle.IsFrozen, lifecycle.ActiveBoundaryId));
        var stored = await graph.SessionBoundaries.GetByIdAsync(requested.Id);
        Assert.Equal((SessionBoundaryKind.Cancelled, expected), (stored!.Kind, stored.SnapshotId));
        // A cancelled boundary is never returned as an unconsumed confirmed one.
        Assert.Null(await graph.SessionBoundaries.GetLatestUnconsumedConfirmedAsync());
    }

    [Fact]
    public async Task Resume_thaws_a_suspended_session_but_not_an_ending_one()
    {
        var graph = new TestGraph();
        var lifecycle = new SessionLifecycleService(graph.SessionBoundaries, new FakeSystemClock(T0), graph.Snapshots);

        lifecycle.OnSuspend();
        Assert.Equal((SessionLifecycleState.Frozen, true), (lifecycle.State, lifecycle.IsFrozen));
        lifecycle.OnResume();
        Assert.Equal((SessionLifecycleState.Running, false), (lifecycle.State, lifecycle.IsFrozen));

        // Once an end is requested, a suspend and resume pair leaves the session ending and
        // frozen.
        await lifecycle.RequestEndAsync("Shutdown");
        lifecycle.OnSuspend();
        lifecycle.OnResume();
        Assert.Equal((SessionLifecycleState.EndingRequested, true), (lifecycle.State, lifecycle.IsFrozen));
    }
}
