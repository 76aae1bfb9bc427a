/*
 * Exercises the placement repositories against one migrated database. These cover topology
 * profiles matched by monitor layout, placement variants keyed by window key and topology profile,
 * placement memory built from a window snapshot, and the routing-memory and restore-run tables.
 * Each is upserted twice with the same key to show the second write replaces the first instead of
 * adding a row. Tables with no reader are checked with raw SQL.
 */
using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Enums;
using ProjectDesk.Infrastructure.Sqlite;

namespace ProjectDesk.Tests.Sqlite;

public sealed class PlacementRepositoriesTests
{
    /// <summary>
    /// Every monitor is 1920x1080 and uses one string for its stable id, key and name, so calls
    /// differ only in id, left edge and primary flag.
    /// </summary>
    private static MonitorSnapshot Monitor(string id, int left, bool primary = false) =>
        new() { Id = Guid.NewGuid(), StableMonitorId = id, MonitorKey = id, FriendlyName = id, LeftPosition = left, Width = 1920, Height = 1080, IsPrimary = primary };

    [Fact]
    public async Task Topology_profile_is_found_again_for_the_same_monitors_in_any_order()
    {
        var repository = new TopologyProfileRepository(TestDatabase.Create());

        var first = await repository.UpsertFromMonitorsAsync([Monitor("a", 0, primary: true), Monitor("b", 1920)]);
        var again = await repository.UpsertFromMonitorsAsync([Monitor("b", 1920), Monitor("a", 0, primary: true)]);
        // These are the same two monitors with their positions swapped, so this layout must
        // produce a different profile.
        var moved = await repository.UpsertFromMonitorsAsync([Monitor("a", 1920), Monitor("b", 0)]);

        // The reordered list resolves to the same row and keeps its first-seen time, so matching
        // ignores input order.
        Assert.Equal(first.Id, again.Id);
        Assert.Equal(first.FirstSeenAt, again.FirstSeenAt);
        Assert.Equal(2, again.MonitorCount);
        // The name is "a + b" although "b" came first in this call, so the joined name does not
        // follow input order.
        Assert.Equal("a + b", again.FriendlyName);
        Assert.Equal("a", again.PrimaryStableId);
        Assert.NotEqual(first.Id, moved.Id);
    }

    [Fact]
    public async Task Placement_rows_upsert_by_key_and_read_back()
    {
        var connections = TestDatabase.Create();
        var variants = new PlacementVariantRepository(connections);
        var profile = Guid.NewGuid();
        var confirmed = Guid.NewGuid();
        var variant = new PlacementVariant
        {
            LogicalWindowKey = "key", TopologyProfileId = profile, MonitorKey = "m", LeftPosition = 10.5, Width = 800, Height = 600,
            RelativeLeft = 0.1, NormalLeft = 12, Origin = PlacementOrigin.SafetyNetPassed, ShowState = "Normal",
            ConfirmedSnapshotId = confirmed, Confidence = 0.85, LastSeenAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow
        };
        await variants.UpsertAsync(variant);
        variant.Width = 900;
        await variants.UpsertAsync(variant);
        // This row has the same window key but another profile id, so it must stay separate.
        // GetAsync with the original profile still returns the 900-wide variant, and
        // ListForTopologyAsync finds one row for it.
        await variants.UpsertAsync(new PlacementVariant { LogicalWindowKey = "key", TopologyProfileId = Guid.NewGuid() });

        Assert.Equivalent(variant, await variants.GetAsync("key", profile), strict: true);
        Assert.Null(await variants.GetAsync("other", profile));
        Assert.Single(await variants.ListForTopologyAsync(profile));
        // Only the first variant set ConfirmedSnapshotId, so the bare second variant adds no
        // protected id.
        Assert.Equal([confirmed], await variants.ListProtectedSnapshotIdsAsync());

        var memory = new PlacementMemoryRepository(connections);
        var window = new WindowSnapshot
        {
            Id = Guid.NewGuid(), LogicalWindowKey = "key", AdapterId = "generic", LeftPosition = 0, Width = 1920, NormalLeft = 100, NormalWidth = 800,
            Height = 500, IsMaximized = true, WindowsDesktopGuid = Guid.NewGuid()
        };
        // Upserting the same window twice leaves a single memory row.
        await memory.UpsertFromWindowAsync(window);
        await memory.UpsertFromWindowAsync(window);
        var remembered = Assert.Single(await memory.ListAsync());
        Assert.Equal(window.Id, remembered.WindowSnapshotId);
        // Left 100 and width 800 come from NormalLeft and NormalWidth, not from the maximized 0
        // and 1920. Height 500 equals Height, since no NormalHeight was given.
        Assert.Equal((100d, 800d, 500d), (remembered.LeftPosition, remembered.Width, remembered.Height));
        // IsMaximized becomes the show state "Maximized". The virtual desktop id is taken from
        // WindowsDesktopGuid, and no project space is set.
        Assert.Equal("Maximized", remembered.ShowState);
        Assert.Equal(window.WindowsDesktopGuid, remembered.VirtualDesktopId);
        Assert.Null(remembered.ProjectSpaceId);

        // Routing memory and restore runs have no reader; their rows are checked in the file.
        var routing = new WindowRoutingMemoryRepository(connections);
        // Both rows share key and adapter, so the second upsert overwrites Note "a" with "b".
        await routing.UpsertAsync(new WindowRoutingMemory { LogicalWindowKey = "key", AdapterId = "generic", Note = "a" });
        await routing.UpsertAsync(new WindowRoutingMemory { LogicalWindowKey = "key", AdapterId = "generic", Note = "b" });
        var runs = new RestoreRunRepository(connections);
        var run = new RestoreRun { Id = Guid.NewGuid(), SnapshotId = Guid.NewGuid(), Status = "Running", StartedAt = DateTimeOffset.UtcNow };
        // The run is saved as Running, then rewritten in place as Completed with a finish time.
        await runs.UpsertAsync(run);
        run.Status = "Completed";
        run.FinishedAt = DateTimeOffset.UtcNow;
        await runs.UpsertAsync(run);

        await using var connection = connections.OpenConnection();
        await using var command = connection.CreateCommand();
        // group_concat joins every row of a table with commas, so "b|Completed" proves each table
        // holds exactly one row carrying the latest values.
        command.CommandText = "SELECT (SELECT group_concat(Note) FROM WindowRoutingMemory) || '|' || (SELECT group_concat(Status) FROM RestoreRuns);";
        Assert.Equal("b|Completed", await command.ExecuteScalarAsync());
    }
}
