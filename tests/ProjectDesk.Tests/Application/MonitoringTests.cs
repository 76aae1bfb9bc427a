using System.Reflection;
using ProjectDesk.Application.Capture;
using ProjectDesk.Application.Lifecycle;
using ProjectDesk.Application.Services;
using ProjectDesk.Domain.Enums;

namespace ProjectDesk.Tests.Application;

/// <summary>
/// Background monitoring as AppServices.CreateDefault joins it. Start/Resume installs a WinEvent
/// hook (user32), so the tests step in behind it: they switch the monitor on and raise the hook's
/// events, or run the capture pass the events and timers queue.
/// </summary>
public sealed class MonitoringTests
{
    private const uint EventObjectLocationChange = 0x800B;
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    private sealed class Rig : IDisposable
    {
        public Rig(int recentCount = 20, bool adoption = true)
        {
            Lifecycle = new SessionLifecycleService(Graph.SessionBoundaries, new SystemClock(), Graph.Snapshots);
            Monitor = new WindowMonitorService(Graph.Capture, Graph.Snapshots, debounceMs: 1, reconcileSeconds: 1, healthyMarkSeconds: 60,
                Graph.History(recentCount, 30), Graph.PlacementMemory, Graph.Learning);
            if (adoption)
                Monitor.SetAdoptionPolicy(new LayoutAdoptionPolicy(Graph.Capture, Graph.Snapshots, Graph.Layouts,
                    Graph.CreateEnforcer(Lifecycle), stabilitySeconds: 3), stablePlacementSeconds: 3);
            Monitor.SetSessionLifecycle(Lifecycle);
            Graph.Windows.Add(0x101, "notas.txt - Editor", "editor", "C:/Apps/editor.exe");
        }

        public TestGraph Graph { get; } = new();
        public SessionLifecycleService Lifecycle { get; }
        public WindowMonitorService Monitor { get; }

        /// <summary>One pass of what an event, the reconcile timer or the stable timer queues.</summary>
        public Task CaptureAsync() => (Task)typeof(WindowMonitorService).GetMethod("CaptureSafeAsync", Private)!.Invoke(Monitor, null)!;

        public async Task<int> StoredCountAsync() => (await Graph.Snapshots.ListHistoryAsync()).Count;

        public void Dispose() => Monitor.Dispose();
    }

    [Fact]
    public async Task Window_event_is_debounced_into_a_stored_snapshot()
    {
        using var rig = new Rig();
        // What Resume does besides installing the hook.
        typeof(WindowMonitorService).GetField("_paused", Private)!.SetValue(rig.Monitor, false);

        typeof(WindowMonitorService).GetMethod("OnWinEvent", Private)!.Invoke(rig.Monitor, [EventObjectLocationChange, (nint)0x101]);

        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (await rig.Graph.Snapshots.GetLatestAsync() is null && DateTime.UtcNow < deadline)
            await Task.Delay(20);
        var stored = await rig.Graph.Snapshots.GetLatestAsync();
        Assert.Equal("notas.txt - Editor", Assert.Single(stored!.WindowSnapshots).WindowTitle);
    }

    [Fact]
    public async Task Stable_desktop_is_adopted_as_the_initial_layout_holding_its_open_windows_and_marked_healthy()
    {
        using var rig = new Rig();
        await rig.CaptureAsync();
        // The adoption policy's shortest quiet period; the unchanged desktop is then read back from the store.
        await Task.Delay(TimeSpan.FromSeconds(3.2));

        await rig.CaptureAsync();

        var latest = await rig.Graph.Snapshots.GetLatestAsync();
        var active = await rig.Graph.Layouts.GetActiveAsync();
        Assert.Equal((LayoutIntentSource.InitialLearn, latest!.Id, latest.Id),
            (active!.Source, active.SnapshotId, (await rig.Graph.Snapshots.GetLatestHealthyAsync())?.Id));
        var entry = Assert.Single(active.Entries);
        Assert.Equal((LayoutEntryState.Fulfilled, 0x101L), (entry.State, entry.MatchedHwnd));
    }

    [Fact]
    public async Task Unchanged_desktop_is_not_stored_again_and_the_thirtieth_change_prunes_the_history()
    {
        using var rig = new Rig(recentCount: 1, adoption: false);
        await rig.CaptureAsync();
        await rig.CaptureAsync();
        Assert.Equal(1, await rig.StoredCountAsync());

        async Task EditAndCaptureAsync(int version)
        {
            rig.Graph.Windows.Add(0x101, $"versão {version} - Editor", "editor", "C:/Apps/editor.exe");
            await rig.CaptureAsync();
        }
        for (var i = 1; i < 29; i++)
            await EditAndCaptureAsync(i);
        Assert.Equal(29, await rig.StoredCountAsync());

        await EditAndCaptureAsync(29);

        // Kept: the newest one and the five richest (all equal here, so the newest five).
        Assert.Equal(5, await rig.StoredCountAsync());
    }

    [Fact]
    public async Task Frozen_session_captures_nothing_until_it_resumes()
    {
        using var rig = new Rig();
        rig.Lifecycle.OnSuspend();
        await rig.CaptureAsync();
        // The stable-placement timer firing while frozen on a running monitor.
        typeof(WindowMonitorService).GetField("_paused", Private)!.SetValue(rig.Monitor, false);
        typeof(WindowMonitorService).GetMethod("QueueCapture", Private)!.Invoke(rig.Monitor, [true]);
        Assert.Equal(0, await rig.StoredCountAsync());

        rig.Lifecycle.OnResume();
        await rig.CaptureAsync();
        Assert.Equal(1, await rig.StoredCountAsync());
    }
}
