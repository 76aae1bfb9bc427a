/*
 * Verifies that a session snapshot and its window and monitor rows survive a save and load field
 * for field. It also checks that saving the same snapshot again replaces its child rows. The
 * latest, latest-healthy and history queries must order by update time and filter on health. A
 * last test runs the migration again over a populated file and checks nothing is lost.
 */
using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Enums;
using ProjectDesk.Infrastructure.Sqlite;

namespace ProjectDesk.Tests.Sqlite;

public sealed class SnapshotRepositoryTests
{
    /// <summary>
    /// Each window gets key "key0", "key1" and so on, a random project space, and the snapshot's id
    /// as its parent.
    /// </summary>
    private static SessionSnapshot NewSnapshot(DateTimeOffset at, int windows)
    {
        var snapshot = new SessionSnapshot { Id = Guid.NewGuid(), CreatedAt = at, UpdatedAt = at, WindowsBuild = "26100" };
        for (var i = 0; i < windows; i++)
        {
            snapshot.WindowSnapshots.Add(new WindowSnapshot
            {
                Id = Guid.NewGuid(), SessionSnapshotId = snapshot.Id, ProjectSpaceId = Guid.NewGuid(),
                AdapterId = "generic", LogicalWindowKey = "key" + i, LastSeenAt = at
            });
        }
        return snapshot;
    }

    [Fact]
    public async Task Snapshot_with_windows_and_monitors_is_saved_and_read_back_whole()
    {
        var connections = TestDatabase.Create();
        var repository = new SnapshotRepository(connections);
        // A -3 hour offset plus extra ticks checks that timestamps keep their offset and
        // sub-second precision through storage.
        var at = new DateTimeOffset(2025, 3, 4, 10, 30, 15, TimeSpan.FromHours(-3)).AddTicks(1234);
        var snapshot = NewSnapshot(at, 0);
        snapshot.Status = SnapshotStatus.Creating;
        snapshot.MonitorTopologyHash = "topo";
        snapshot.IsAutomatic = true;
        snapshot.CaptureQuality = CaptureQuality.Partial;
        snapshot.CaptureRole = CaptureRole.Observation;
        snapshot.QualityReasonsJson = "[\"x\"]";
        var window = new WindowSnapshot
        {
            Id = Guid.NewGuid(), SessionSnapshotId = snapshot.Id, ProjectSpaceId = Guid.NewGuid(), AdapterId = "chromium",
            LogicalWindowKey = "chromium:work", ExecutablePath = @"C:\chrome.exe", ProcessName = "chrome", WindowClass = "Chrome_WidgetWin_1",
            WindowTitle = "Título", ContentType = "tabs", ContentKey = "chromium:work", ContentPayloadJson = "{}",
            WindowsDesktopGuid = Guid.NewGuid(), MonitorKey = @"\\.\DISPLAY1", StableMonitorId = "di:1", LeftPosition = -10, TopPosition = 0,
            Width = 800, Height = 600, RelativeLeft = 0.25, RelativeTop = null, RelativeWidth = 0.5, RelativeHeight = 0.75,
            NormalLeft = 5, NormalTop = 6, NormalWidth = 700, NormalHeight = 500, ShowCommand = 3, IsMaximized = true,
            IsGlobal = true, ZOrderIndex = 2, RestorePriority = 7, LastSeenAt = at, SourceHwnd = 0x1234
        };
        snapshot.WindowSnapshots.Add(window);
        // This second window sets no parent id, monitor or geometry, which covers a mostly default
        // row.
        snapshot.WindowSnapshots.Add(new WindowSnapshot { Id = Guid.NewGuid(), AdapterId = "generic", LogicalWindowKey = "second", LastSeenAt = at });
        var monitor = new MonitorSnapshot
        {
            Id = Guid.NewGuid(), SessionSnapshotId = snapshot.Id, MonitorKey = @"\\.\DISPLAY1", StableMonitorId = "di:1", FriendlyName = "Dell",
            OrientationDegrees = 90, IsPrimary = true, LeftPosition = -1920, Width = 1920, Height = 1080, WorkWidth = 1920, WorkHeight = 1040, DpiX = 144
        };
        snapshot.MonitorSnapshots.Add(monitor);

        await repository.SaveCurrentStateAsync(snapshot);
        var loaded = await repository.GetByIdAsync(snapshot.Id);

        // The capture-time HWND is never written to disk; everything else comes back as saved.
        Assert.Null(loaded!.WindowSnapshots.First().SourceHwnd);
        window.SourceHwnd = null;
        Assert.Equivalent(snapshot, loaded, strict: true);
        // Windows come back in the order they were added.
        Assert.Equal(new[] { window.Id, snapshot.WindowSnapshots.Last().Id }, loaded.WindowSnapshots.Select(w => w.Id));
        Assert.Equivalent(window, await repository.GetWindowByIdAsync(window.Id), strict: true);

        // Saving the same snapshot again (adoption re-saves it with a new role) replaces its rows.
        snapshot.CaptureRole = CaptureRole.StableLayout;
        snapshot.WindowSnapshots.Remove(window);
        // The removed window is missing from this save, so afterwards its row is gone even when
        // looked up by id.
        await repository.SaveCurrentStateAsync(snapshot);
        loaded = await repository.GetByIdAsync(snapshot.Id);
        Assert.Equal(CaptureRole.StableLayout, loaded!.CaptureRole);
        Assert.Single(loaded.WindowSnapshots);
        Assert.Null(await repository.GetWindowByIdAsync(window.Id));
    }

    [Fact]
    public async Task Latest_healthy_and_history_follow_update_time_and_health()
    {
        var connections = TestDatabase.Create();
        var repository = new SnapshotRepository(connections);
        var t0 = DateTimeOffset.UtcNow.AddHours(-3);
        var older = NewSnapshot(t0, 3);
        var middle = NewSnapshot(t0.AddHours(1), 1);
        // A later instant written in another offset still sorts as later.
        var newest = NewSnapshot(t0.AddHours(2).ToOffset(TimeSpan.FromHours(-5)), 2);
        // The snapshots are saved out of time order, so the queries must sort and cannot rely on
        // insertion order.
        foreach (var s in new[] { middle, newest, older })
            await repository.SaveCurrentStateAsync(s);

        // No snapshot has been marked healthy yet, so this returns null.
        Assert.Null(await repository.GetLatestHealthyAsync());
        await repository.MarkHealthyAsync(older.Id);
        await repository.MarkHealthyAsync(middle.Id);

        Assert.Equal(newest.Id, (await repository.GetLatestAsync())!.Id);
        var healthy = await repository.GetLatestHealthyAsync();
        // newest is the latest overall but not healthy, so middle is picked. Its single window is
        // loaded with it.
        Assert.Equal(middle.Id, healthy!.Id);
        Assert.Single(healthy.WindowSnapshots);

        var history = await repository.ListHistoryAsync();
        Assert.Equal(new[] { newest.Id, middle.Id, older.Id }, history.Select(h => h.Id));
        // Window counts in history order, newest first, are 2, 1 and 3, matching each snapshot's
        // windows.
        Assert.Equal(new[] { 2, 1, 3 }, history.Select(h => h.WindowCount));
        Assert.Equal(new[] { false, true, true }, history.Select(h => h.IsHealthy));
        // newest's UpdatedAt was written with a -5 hour offset and must come back equal.
        Assert.Equal(newest.UpdatedAt, history[0].UpdatedAt);
    }

    [Fact]
    public async Task Migration_run_again_on_the_same_file_keeps_the_data()
    {
        var connections = TestDatabase.Create();
        var snapshot = NewSnapshot(DateTimeOffset.UtcNow, 1);
        await new SnapshotRepository(connections).SaveCurrentStateAsync(snapshot);

        // TestDatabase.Create already ran Migrate, so this is a second run over a file that holds
        // data.
        new MigrationRunner(connections).Migrate();

        Assert.Single((await new SnapshotRepository(connections).GetByIdAsync(snapshot.Id))!.WindowSnapshots);
    }
}
