/*
 * Drives LayoutEnforcer against in-memory windows and desktops and the TestGraph stores. A layout
 * is activated from a confirmed session, an initial learn, a restore or an auto-adopt, then the
 * tests follow each entry's state and matched window as windows appear, close and reopen. Rig
 * wires real adapters, matcher, reconciler, restore coordinator and enforcer over its own fakes,
 * while later tests use TestGraph.CreateEnforcer. Entries are read back from the stored active
 * layout, so assertions see what was persisted.
 */
using System.Reflection;
using ProjectDesk.Adapters.Abstractions;
using ProjectDesk.Adapters.Generic;
using ProjectDesk.Application.Capture;
using ProjectDesk.Application.Lifecycle;
using ProjectDesk.Application.Restore;
using ProjectDesk.Application.Services;
using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Enums;
using ProjectDesk.Domain.Results;
using ProjectDesk.Infrastructure.Display;
using ProjectDesk.Infrastructure.Sqlite;

namespace ProjectDesk.Tests.Application.Layout;

public sealed class LayoutEnforcerTests
{
    private const string NotesTitle = "notas.txt - Bloco de notas";

    /// <summary>The enforcer and what it stands on, joined as AppServices.CreateDefault joins them.</summary>
    private sealed class Rig
    {
        public Rig()
        {
            // Inline-initialized properties run before this body, so Graph, Windows and Desktops
            // already exist here.
            Spaces = new ProjectSpaceRepository(Graph.Connections);
            // Trabalho is added first and becomes current, with Pessoal as the saved target, so
            // placing a window always shows up as a move.
            Desktops.AddDesktop("Trabalho");
            Target = Desktops.AddDesktop("Pessoal").Id;
            IApplicationAdapter[] adapters = [new GenericAdapter()];
            var monitors = new MonitorMapper();
            var matcher = new WindowMatcher(adapters, Desktops);
            var reconciler = new DesktopReconciler(Desktops, Spaces);
            var guard = new SelfMoveGuard(TimeSpan.FromSeconds(12));
            // The coordinator and enforcer each need the other. The coordinator is built first and
            // receives the enforcer through SetLayoutEnforcer once it exists, and both share one
            // SelfMoveGuard instance.
            var restore = new RestoreCoordinator(
                Graph.Snapshots, new RestoreRunRepository(Graph.Connections), Windows, Desktops, reconciler, matcher, monitors,
                adapters, new RestorePlanner(Windows, Desktops, reconciler, matcher, monitors, adapters),
                new PolicyGuardedContentLauncher(new ProcessContentLauncher()), Graph.Layouts, Graph.Geometry, guard);
            Enforcer = new LayoutEnforcer(
                Graph.Layouts, Graph.Snapshots, Spaces, Windows, Desktops, reconciler, matcher, restore,
                placementMemory: Graph.PlacementMemory,
                sessionLifecycle: new SessionLifecycleService(Graph.SessionBoundaries, new SystemClock(), Graph.Snapshots),
                geometryResolver: Graph.Geometry, selfMoveGuard: guard);
            restore.SetLayoutEnforcer(Enforcer);
        }

        public TestGraph Graph { get; } = new();
        public ProjectSpaceRepository Spaces { get; }
        public FakeWindowService Windows { get; } = new();
        public FakeVirtualDesktopService Desktops { get; } = new();
        public Guid Target { get; }
        public LayoutEnforcer Enforcer { get; }

        /// <summary>A stored snapshot of windows saved on the "Pessoal" desktop of the space of that name.</summary>
        public async Task<SessionSnapshot> SaveSnapshotAsync(params (string Process, string Title, nint? Hwnd)[] windows)
        {
            // Each call creates a fresh space named Pessoal, so two calls give two spaces with the
            // same name.
            var space = new ProjectSpace { Id = Guid.NewGuid(), Name = "Pessoal" };
            await Spaces.UpsertAsync(space);
            var snapshot = new SessionSnapshot { Id = Guid.NewGuid(), CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow };
            foreach (var (process, title, hwnd) in windows)
            {
                snapshot.WindowSnapshots.Add(new WindowSnapshot
                {
                    Id = Guid.NewGuid(), SessionSnapshotId = snapshot.Id, ProjectSpaceId = space.Id, AdapterId = "generic",
                    LogicalWindowKey = $"generic|{process}|{title}", ProcessName = process, WindowTitle = title,
                    WindowsDesktopGuid = Target, LeftPosition = 10, TopPosition = 20, Width = 700, Height = 500, SourceHwnd = hwnd
                });
            }
            await Graph.Snapshots.SaveCurrentStateAsync(snapshot);
            return snapshot;
        }

        /// <summary>
        /// Fails with a null reference if no layout is active, so call it only after an activation.
        /// </summary>
        public async Task<IReadOnlyList<LayoutIntentEntry>> StoredEntriesAsync() =>
            (await Graph.Layouts.GetActiveAsync())!.Entries.ToList();
    }

    [Fact]
    public async Task Activated_layout_places_the_window_that_appears_lists_the_rest_and_dismisses_it()
    {
        var rig = new Rig();
        var snapshot = await rig.SaveSnapshotAsync(("notepad", NotesTitle, null), ("calc", "Calculadora", null));
        await rig.Enforcer.ActivateFromConfirmedSessionAsync(snapshot);
        var active = await rig.Graph.Layouts.GetActiveAsync();
        // Neither saved window is open yet, so both count as pending right after activation.
        Assert.Equal((LayoutIntentSource.ConfirmedSession, snapshot.Id, 2), (active!.Source, active.SnapshotId, await rig.Enforcer.GetPendingCountAsync()));

        // The first Changed event completes the wait. The 30-second limit makes a missing pass
        // fail the test instead of hanging it.
        var pass = new TaskCompletionSource();
        rig.Enforcer.Changed += () => pass.TrySetResult();
        rig.Enforcer.Start();
        rig.Windows.Add(0x101, NotesTitle, "notepad", "");
        await pass.Task.WaitAsync(TimeSpan.FromSeconds(30));
        rig.Enforcer.Stop();

        // The window is moved to its saved desktop and held by its entry.
        Assert.Contains((0x101, rig.Target), rig.Desktops.Moves);
        var notes = (await rig.StoredEntriesAsync()).Single(e => e.LogicalWindowKey.Contains("notepad"));
        Assert.Equal((LayoutEntryState.Fulfilled, 0x101L),
            (notes.State, notes.MatchedHwnd));

        var rows = await rig.Enforcer.GetPendingRowsAsync();
        var calc = Assert.Single(rows, r => r.EntryId != notes.Id);
        // The window that never appeared is listed under its space with MissingObserved and a note
        // that it waits for the user to open it.
        Assert.Equal(("Pessoal", "Calculadora", LayoutEntryState.MissingObserved, "Aguardando abertura pelo usuário."),
            (calc.SpaceName, calc.WindowTitle, calc.State, calc.Note));

        // Dismissing empties the pending rows but keeps the entry stored, now Dismissed.
        await rig.Enforcer.DismissAllPendingAsync();
        Assert.Empty(await rig.Enforcer.GetPendingRowsAsync());
        Assert.Equal(LayoutEntryState.Dismissed, (await rig.StoredEntriesAsync()).Single(e => e.Id == calc.EntryId).State);
    }

    [Theory]
    [InlineData(1, true)]
    [InlineData(2, false)]
    public async Task Apply_now_places_an_open_window_but_never_guesses_between_equal_ones(int openWindows, bool placed)
    {
        var rig = new Rig();
        // Handles count up from 0x201, so the single-window row expects 0x201. Two identical
        // candidates leave the entry Ambiguous with no move.
        for (var i = 0; i < openWindows; i++)
            rig.Windows.Add(0x201 + i, NotesTitle, "notepad", "");
        var snapshot = await rig.SaveSnapshotAsync(("notepad", NotesTitle, null));
        await rig.Enforcer.ActivateFromInitialLearnAsync(snapshot);

        await rig.Enforcer.ApplyNowAsync();

        var entry = Assert.Single(await rig.StoredEntriesAsync());
        Assert.Equal(placed, rig.Desktops.Moves.Count > 0);
        Assert.Equal(placed ? 0x201L : null, entry.MatchedHwnd);
        if (!placed)
            Assert.Equal(LayoutEntryState.Ambiguous, entry.State);
    }

    [Theory]
    [InlineData(RestoreWindowState.Succeeded, 0x301L, LayoutEntryState.Fulfilled)]
    [InlineData(RestoreWindowState.Partial, 0x301L, LayoutEntryState.PlacementFailed)]
    [InlineData(RestoreWindowState.RequiresUserAction, null, LayoutEntryState.Pending)]
    public async Task Restore_activation_holds_placed_windows_and_waits_for_the_others(RestoreWindowState status, long? hwnd, LayoutEntryState state)
    {
        var rig = new Rig();
        var snapshot = await rig.SaveSnapshotAsync(("notepad", NotesTitle, null));
        var result = new WindowRestoreResult { WindowSnapshotId = snapshot.WindowSnapshots.Single().Id, Status = status, MatchedHwnd = hwnd };

        // The handle list is empty when the restore matched no window.
        await rig.Enforcer.ActivateFromRestoreAsync(snapshot, [result], hwnd is null ? [] : [(nint)hwnd.Value]);

        var entry = Assert.Single(await rig.StoredEntriesAsync());
        Assert.Equal((LayoutIntentSource.Restore, state, hwnd),
            ((await rig.Graph.Layouts.GetActiveAsync())!.Source, entry.State, entry.MatchedHwnd));
    }

    [Fact]
    public async Task Auto_adopt_holds_open_windows_and_carries_pending_and_closed_fulfilled_ones()
    {
        var rig = new Rig();
        rig.Windows.Add(0x401, "Open", "app", "");
        var snapshot = await rig.SaveSnapshotAsync(("app", "Open", 0x401), ("app", "Gone", 0x402));
        // Entries from the previous layout, armed an hour earlier, for the new layout to carry.
        LayoutIntentEntry Previous(string title, LayoutEntryState state) => new()
        {
            Id = Guid.NewGuid(), WindowSnapshotId = Guid.NewGuid(), State = state, ArmedAt = DateTimeOffset.UtcNow.AddHours(-1),
            LogicalWindowKey = $"generic|app|{title}", AdapterId = "generic"
        };

        // The unfinished entries and the closed fulfilled ones go in as separate lists.
        await rig.Enforcer.ActivateFromAutoAdoptAsync(snapshot,
            [Previous("Waiting", LayoutEntryState.Ambiguous), Previous("Open", LayoutEntryState.Pending)],
            default, [Previous("Closed", LayoutEntryState.Fulfilled)]);

        var entries = (await rig.StoredEntriesAsync())
            .Select(e => (e.LogicalWindowKey, e.State, e.MatchedHwnd)).OrderBy(e => e.LogicalWindowKey).ToArray();
        // Open is in the snapshot and live, so it is held on 0x401, replacing the carried Pending
        // entry of the same key. Gone is saved but closed, so it is Pending. Closed returns as
        // Pending, and Waiting keeps Ambiguous.
        Assert.Equal(
        [
            ("generic|app|Closed", LayoutEntryState.Pending, null),
            ("generic|app|Gone", LayoutEntryState.Pending, null),
            ("generic|app|Open", LayoutEntryState.Fulfilled, 0x401L),
            ("generic|app|Waiting", LayoutEntryState.Ambiguous, null),
        ], entries);
    }

    [Fact]
    public async Task A_held_window_that_closes_is_placed_again_when_it_reopens_and_released_once_confirmed_closed()
    {
        var rig = new Rig();
        rig.Windows.Add(0x501, NotesTitle, "notepad", "");
        await rig.Enforcer.ActivateFromInitialLearnAsync(await rig.SaveSnapshotAsync(("notepad", NotesTitle, 0x501)));
        async Task<(LayoutEntryState, long?)> PassAsync()
        {
            await rig.Enforcer.ApplyNowAsync();
            var entry = Assert.Single(await rig.StoredEntriesAsync());
            return (entry.State, entry.MatchedHwnd);
        }

        rig.Windows.Remove(0x501);
        // A just-closed window is only MissingObserved and keeps its old handle, so a reopened
        // window with the same key is matched and placed again.
        Assert.Equal((LayoutEntryState.MissingObserved, 0x501L), await PassAsync());
        rig.Windows.Add(0x502, NotesTitle, "notepad", "");
        Assert.Equal((LayoutEntryState.Fulfilled, 0x502L), await PassAsync());
        Assert.Contains((0x502, rig.Target), rig.Desktops.Moves);

        rig.Windows.Remove(0x502);
        Assert.Equal((LayoutEntryState.MissingObserved, 0x502L), await PassAsync());
        // Missing for longer than the enforcer waits before it confirms a close.
        var missingSince = (Dictionary<Guid, DateTimeOffset>)typeof(LayoutEnforcer)
            .GetField("_missingSince", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(rig.Enforcer)!;
        // The field is read by name through reflection, so renaming it breaks this test. Moving
        // each timestamp three minutes back lets the next pass treat the wait as over without
        // sleeping.
        foreach (var id in missingSince.Keys.ToList())
            missingSince[id] -= TimeSpan.FromMinutes(3);
        // Once a close is confirmed, the handle is cleared and the entry leaves the pending rows.
        Assert.Equal((LayoutEntryState.ClosedConfirmed, null), await PassAsync());
        Assert.Empty(await rig.Enforcer.GetPendingRowsAsync());
    }

    [Fact]
    public async Task A_window_waiting_for_its_program_stays_in_the_layout_across_an_adoption()
    {
        var graph = new TestGraph();
        var enforcer = graph.CreateEnforcer();
        // Nothing titled Calculadora is open, so one pass leaves the entry MissingObserved.
        await enforcer.ActivateFromConfirmedSessionAsync(await graph.SaveSnapshotAsync(DateTimeOffset.UtcNow, titles: "Calculadora"));
        await enforcer.ApplyNowAsync();
        Assert.Equal(LayoutEntryState.MissingObserved, Assert.Single(await enforcer.GetPendingRowsAsync()).State);
        var adoption = new LayoutAdoptionPolicy(graph.Capture, graph.Snapshots, graph.Layouts, enforcer, stabilitySeconds: 3);
        graph.Windows.Add(0x101, "notas.txt - Editor", "editor", "C:/Apps/editor.exe");
        // The adoption policy's shortest quiet period.
        await Task.Delay(TimeSpan.FromSeconds(3.2));

        // The wait after adding the editor outlasts the three-second stability period, so this
        // call adopts a new AutoAdopt layout.
        await adoption.TryAdoptAsync();

        Assert.Equal(LayoutIntentSource.AutoAdopt, (await graph.Layouts.GetActiveAsync())!.Source);
        // The calculator entry survives the adoption as the only pending row, so it was carried
        // rather than dropped.
        Assert.Equal("Calculadora", Assert.Single(await enforcer.GetPendingRowsAsync()).WindowTitle);
    }

    [Fact]
    public async Task A_row_unticked_in_the_preview_stays_pending_after_the_restore()
    {
        var graph = new TestGraph();
        var enforcer = graph.CreateEnforcer();
        var snapshot = await graph.SaveSnapshotAsync(DateTimeOffset.UtcNow, titles: "Calculadora");
        var preview = new RestorePreviewSession(await graph.Restore.PlanAsync(snapshot));
        // Unticking excludes that window from the run, yet its entry must stay in the layout
        // afterwards.
        preview.SetEnabled(snapshot.WindowSnapshots.Single().Id, false);

        await graph.Restore.ExecuteAsync(preview.Plan, snapshot);

        Assert.Equal("Calculadora", Assert.Single(await enforcer.GetPendingRowsAsync()).WindowTitle);
    }

    [Fact]
    public async Task Restoring_one_desktop_keeps_the_layout_entries_of_the_others()
    {
        var graph = new TestGraph();
        var enforcer = graph.CreateEnforcer();
        graph.Windows.Add(0x100, "notas.txt - Editor", "editor", "C:/Apps/editor.exe");
        graph.Windows.Add(0x200, "Planilha", "sheet", "C:/Apps/sheet.exe");
        graph.Desktops.PutWindow(0x100, graph.Desktops.AddDesktop("Projeto A").Id);
        graph.Desktops.PutWindow(0x200, graph.Desktops.AddDesktop("Projeto B").Id);
        var snapshot = await graph.Capture.CaptureOnceAsync(isAutomatic: false);
        await enforcer.ActivateFromInitialLearnAsync(snapshot);

        var spaceA = snapshot.WindowSnapshots.Single(w => w.ProcessName == "editor").ProjectSpaceId;
        // Restoring only space A must leave space B's entry fulfilled on its own window too.
        await graph.Restore.ExecuteAsync((await graph.Restore.PlanWorkspaceAsync(spaceA))!);

        var entries = (await graph.Layouts.GetActiveAsync())!.Entries;
        // Sorting by handle keeps the assertion independent of entry order.
        Assert.Equal([(LayoutEntryState.Fulfilled, 0x100L), (LayoutEntryState.Fulfilled, 0x200L)],
            entries.Select(e => (e.State, e.MatchedHwnd)).OrderBy(e => e.MatchedHwnd));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Restore_stops_the_enforcer_for_the_run_and_starts_it_again_only_if_it_was_running(bool running)
    {
        var graph = new TestGraph();
        // using disposes the enforcer when the test ends, whether or not the restore restarted it.
        using var enforcer = graph.CreateEnforcer();
        graph.Windows.Add(0x100, "notas.txt - Editor", "editor", "C:/Apps/editor.exe");
        var snapshot = await graph.Capture.CaptureOnceAsync(isAutomatic: false);
        if (running)
            enforcer.Start();
        // The first Changed event inside the restore records IsRunning, and ??= keeps that first
        // value against later events.
        bool? runningDuringRestore = null;
        // Raised inside the run, when the restore activates its layout.
        enforcer.Changed += () => runningDuringRestore ??= enforcer.IsRunning;

        await graph.Restore.RestoreAsync(snapshot);

        // IsRunning is false during the run in both rows. Afterwards the enforcer runs again only
        // if it was started before.
        Assert.Equal((false, running), (runningDuringRestore, enforcer.IsRunning));
    }
}
