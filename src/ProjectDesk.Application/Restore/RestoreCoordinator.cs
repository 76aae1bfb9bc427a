/*
 * Restores a saved window layout. It first picks the snapshot to restore: an active layout intent
 * composed over its baseline snapshot, or else the healthy or latest snapshot. It then builds a
 * plan with the planner and executes the plan one item at a time. For each item, execution matches
 * the saved window to a live HWND, or launches its program and waits for the window. It then
 * corrects the pinned state, moves the window to its target virtual desktop with verification, and
 * applies placement mapped to the current monitors. A shared set of claimed HWNDs keeps two saved
 * entries from resolving to one live window. Monitoring and the layout enforcer are paused around
 * the run, and the run record is persisted at its start and its end.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ProjectDesk.Adapters.Abstractions;
using ProjectDesk.Application.Services;
using ProjectDesk.Application.Restore;
using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Enums;
using ProjectDesk.Domain.Matching;
using ProjectDesk.Domain.Restore;
using ProjectDesk.Domain.Results;
using ProjectDesk.Infrastructure.Display;
using ProjectDesk.Infrastructure.Logging;
using ProjectDesk.Infrastructure.Sqlite;
using ProjectDesk.Infrastructure.VirtualDesktop.Abstractions;
using ProjectDesk.Application.Capture;
using ProjectDesk.Win32;

namespace ProjectDesk.Application.Restore;

/// <summary>
/// The optional collaborators (layout intents, geometry resolver, self-move guard, monitor, layout
/// enforcer and health probe) may all be null. Every use of them goes through a null check or ?.,
/// so the coordinator works without any of them. The setters can swap them in after construction.
/// </summary>
public sealed class RestoreCoordinator
{
    private readonly ISnapshotRepository _snapshots;
    private readonly RestoreRunRepository _runs;
    private readonly IWindowService _windows;
    private readonly IVirtualDesktopService _desktops;
    private readonly IDesktopReconciler _reconciler;
    private readonly WindowMatcher _matcher;
    private readonly MonitorMapper _monitorMapper;
    private readonly RestorePlanner _planner;
    /// <summary>
    /// Kept in AdapterRestoreOrder order, then by Priority. Every FirstOrDefault lookup by
    /// AdapterId therefore returns the earliest adapter in that order when two adapters share an
    /// id.
    /// </summary>
    private readonly IReadOnlyList<IApplicationAdapter> _adapters;
    private readonly IContentLauncher _launcher;
    private readonly LayoutIntentRepository? _layouts;
    /// <summary>
    /// When set, only PlaceExistingHwndAsync passes the saved window through it before placement.
    /// RestoreWindowAsync uses the saved geometry as it stands.
    /// </summary>
    private ProjectDesk.Application.Topology.PlacementGeometryResolver? _geometryResolver;
    /// <summary>
    /// PlaceExistingHwndAsync notifies it of each HWND it places, right after the placement is
    /// applied.
    /// </summary>
    private SelfMoveGuard? _selfMoveGuard;
    /// <summary>
    /// ExecuteAsync pauses it before the run and resumes it in its finally block, but only if
    /// IsRunning was true when the run began.
    /// </summary>
    private ProjectDesk.Application.Capture.WindowMonitorService? _monitoring;
    private LayoutEnforcer? _layoutEnforcer;
    /// <summary>
    /// Read through GetVirtualDesktopHealth at the start of each ExecuteAsync. Its SafeMode flag
    /// turns off all pin and desktop-move calls for that run.
    /// </summary>
    private Func<VirtualDesktopHealth>? _vdHealthProbe;
    // Project space names of the last executed run, for the ProjectName of its results.
    private IReadOnlyDictionary<Guid, string> _spaceNames = new Dictionary<Guid, string>();

    public RestoreCoordinator(
        ISnapshotRepository snapshots,
        RestoreRunRepository runs,
        IWindowService windows,
        IVirtualDesktopService desktops,
        IDesktopReconciler reconciler,
        WindowMatcher matcher,
        MonitorMapper monitorMapper,
        IEnumerable<IApplicationAdapter> adapters,
        RestorePlanner? planner = null,
        IContentLauncher? launcher = null,
        LayoutIntentRepository? layoutIntents = null,
        ProjectDesk.Application.Topology.PlacementGeometryResolver? geometryResolver = null,
        SelfMoveGuard? selfMoveGuard = null)
    {
        _snapshots = snapshots;
        _runs = runs;
        _windows = windows;
        _desktops = desktops;
        _reconciler = reconciler;
        _matcher = matcher;
        _monitorMapper = monitorMapper;
        // Example: an "explorer" adapter gets group 0, "cursor" group 1 and "chrome" group 3, so
        // they come out in that order whatever their Priority values are. Two adapters in the same
        // group are ordered by ascending Priority.
        _adapters = adapters.OrderBy(AdapterRestoreOrder).ThenBy(a => a.Priority).ToArray();
        // When no planner is injected, the default one receives the already ordered adapter array,
        // so planning and execution see the adapters in the same order.
        _planner = planner ?? new RestorePlanner(windows, desktops, reconciler, matcher, monitorMapper, _adapters);
        // The same launcher serves blank instances, Explorer folders and explicit-restore
        // launches. It is also exposed through ContentLauncher.
        _launcher = launcher ?? new ProcessContentLauncher();
        _layouts = layoutIntents;
        _geometryResolver = geometryResolver;
        _selfMoveGuard = selfMoveGuard;
    }

    /// <summary>Resolver de geometria. Pode ser injetado depois da criação.</summary>
    public void SetGeometryResolver(ProjectDesk.Application.Topology.PlacementGeometryResolver resolver)
        => _geometryResolver = resolver;

    /// <summary>Guard de auto-movimento.</summary>
    public void SetSelfMoveGuard(SelfMoveGuard guard) => _selfMoveGuard = guard;

    /// <summary>Launcher compartilhado para shell actions "Abrir conteúdo".</summary>
    public IContentLauncher ContentLauncher => _launcher;

    /// <summary>Integração com <see cref="ProjectDesk.Application.Capture.WindowMonitorService"/>: pausa/resume em torno do restore executado.</summary>
    public void SetMonitoringService(ProjectDesk.Application.Capture.WindowMonitorService monitoring) => _monitoring = monitoring;

    /// <summary>
    /// ExecuteAsync stops the enforcer during a run and starts it again only if it was running
    /// before. After a completed run it calls ActivateFromRestoreAsync and then ApplyNowAsync.
    /// </summary>
    public void SetLayoutEnforcer(LayoutEnforcer layoutEnforcer) => _layoutEnforcer = layoutEnforcer;

    /// <summary>Probe de saúde do VDA; desabilita ops de área em qualquer restore se falhar.</summary>
    public void SetVirtualDesktopHealthProbe(Func<VirtualDesktopHealth> probe)
        => _vdHealthProbe = probe ?? throw new ArgumentNullException(nameof(probe));

    /// <summary>
    /// Without a probe, a default health value is built instead of throwing, so callers need not
    /// know whether a probe was set.
    /// </summary>
    public VirtualDesktopHealth GetVirtualDesktopHealth() => _vdHealthProbe?.Invoke() ?? new VirtualDesktopHealth(true, false, null);

    /// <summary>
    /// Opens missing blank instances for layout restore — process launch only.
    /// Skipped outside an explicit restore; an already matching instance is reserved instead of launched again.
    /// </summary>
    public async Task<int> OpenMissingBlankInstancesAsync(
        IReadOnlyList<WindowSnapshot> windows,
        RestoreExecutionPolicy policy,
        CancellationToken cancellationToken = default)
    {
        // Launching is allowed only under ExplicitRestore. Any other policy returns zero without
        // enumerating windows or starting processes.
        if (policy != RestoreExecutionPolicy.ExplicitRestore)
        {
            LogBootstrap.Restore.Debug(
                "Skipped blank-instance launch under {Policy} ({Count} candidates).",
                policy, windows.Count);
            return 0;
        }

        // An empty list returns before any window enumeration.
        if (windows.Count == 0)
        {
            return 0;
        }

        var opened = 0;
        // HWNDs matched to earlier entries are passed to the matcher as excluded. Example: with
        // two saved blank windows of one program and one live instance, the first entry reserves
        // the live window and the second entry launches a new one.
        var reserved = new HashSet<nint>();
        foreach (var saved in windows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Returns null for saved windows that are not blank-instance kinds, and those are
            // passed over. windowAlreadyOpen is false because the live check is done below with
            // the matcher.
            if (LayoutEnforcerRules.BlankInstanceLaunchFor(saved, windowAlreadyOpen: false) is not { } launch)
            {
                continue;
            }

            // The window list is enumerated again for each entry, so windows opened by earlier
            // iterations are visible to later matches.
            var candidates = _windows.EnumerateManageableWindows();
            var match = await _matcher.MatchAsync(saved, candidates, cancellationToken, reserved).ConfigureAwait(true);
            // Only a match the matcher would auto-move counts as an existing instance. A weak or
            // ambiguous candidate still leads to a launch.
            if (match.CanAutoMove && match.Candidate is not null)
            {
                // Existing instance — just reserve the HWND.
                reserved.Add(match.Candidate.Hwnd);
                continue;
            }

            var (application, arguments) = LayoutEnforcerRules.ToProcessStart(launch);
            var launchRequest = new ContentLaunchRequest(
                application,
                arguments,
                WorkingDirectory: null,
                Reason: "blank-instance",
                LogicalWindowKey: saved.LogicalWindowKey,
                Policy: policy);
            // A failed launch is logged and does not stop the loop; opened is not incremented for
            // it.
            var result = await _launcher.LaunchAsync(launchRequest, cancellationToken).ConfigureAwait(true);
            if (!result.Success)
            {
                LogBootstrap.Restore.Warning(
                    "Blank-instance launch failed for {Key} via {Target}: {Message}",
                    saved.LogicalWindowKey,
                    launch.FileName,
                    result.Message ?? "sem detalhe");
                continue;
            }

            // opened counts successful launches only; reserved matches are not included.
            opened++;
            LogBootstrap.Restore.Information(
                "Blank-instance app opened for layout: {Key} via {Target}",
                saved.LogicalWindowKey,
                launch.FileName);
            // The 1200 ms pause gives the new process time to show its window before the next
            // entry enumerates. Cancellation during the pause throws OperationCanceledException.
            // Unlike the Explorer path, the new window is not looked up and reserved afterwards.
            await Task.Delay(TimeSpan.FromMilliseconds(1200), cancellationToken).ConfigureAwait(true);
        }

        return opened;
    }

    /// <summary>
    /// Opens missing Explorer folder windows for layout restore.
    /// </summary>
    public async Task<int> OpenMissingExplorerFoldersAsync(
        IReadOnlyList<WindowSnapshot> folders,
        RestoreExecutionPolicy policy,
        CancellationToken cancellationToken = default)
    {
        // Same policy gate as for blank instances: nothing is launched outside ExplicitRestore.
        if (policy != RestoreExecutionPolicy.ExplicitRestore)
        {
            LogBootstrap.Restore.Debug(
                "Skipped Explorer folder launch under {Policy} ({Count} candidates).",
                policy, folders.Count);
            return 0;
        }

        // Only an adapter whose id is "explorer", in any case, is used here. Without that adapter,
        // or with no folders, the method returns zero.
        var explorer = _adapters.FirstOrDefault(a =>
            string.Equals(a.AdapterId, "explorer", StringComparison.OrdinalIgnoreCase));
        if (explorer is null || folders.Count == 0)
        {
            return 0;
        }

        var opened = 0;
        // As for blank instances, matched and just-opened folder windows are reserved, so two
        // saved windows of one folder never resolve to one live window.
        var reserved = new HashSet<nint>();
        foreach (var saved in folders)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A plan that prefers existing windows, or that has no executable, means there is
            // nothing to launch for this folder.
            var plan = await explorer.CreateLaunchPlanAsync(saved, null, cancellationToken).ConfigureAwait(true);
            if (plan.PreferExistingWindows || string.IsNullOrWhiteSpace(plan.Executable))
            {
                continue;
            }

            // Folders that already have an auto-movable live window are reserved, so they are not
            // launched again.
            var match = await _matcher.MatchAsync(saved, _windows.EnumerateManageableWindows(), cancellationToken, reserved).ConfigureAwait(true);
            if (match.CanAutoMove && match.Candidate is not null)
            {
                reserved.Add(match.Candidate.Hwnd);
                continue;
            }

            var launch = new ContentLaunchRequest(
                plan.Executable,
                plan.Arguments,
                plan.WorkingDirectory,
                Reason: "explorer-folder",
                LogicalWindowKey: saved.LogicalWindowKey,
                Policy: policy);
            var result = await _launcher.LaunchAsync(launch, cancellationToken).ConfigureAwait(true);
            if (!result.Success)
            {
                LogBootstrap.Restore.Warning(
                    "Explorer folder launch failed for {Key}: {Message}",
                    saved.LogicalWindowKey,
                    result.Message ?? "sem detalhe");
                continue;
            }

            opened++;
            LogBootstrap.Restore.Information(
                "Explorer folder opened for layout: {Key}",
                saved.LogicalWindowKey);
            // After a 600 ms pause the folder is matched again, and the window it opened is
            // reserved. A second saved window of the same folder then finds no free match and
            // launches its own window.
            await Task.Delay(TimeSpan.FromMilliseconds(600), cancellationToken).ConfigureAwait(true);
            var openedMatch = await _matcher.MatchAsync(saved, _windows.EnumerateManageableWindows(), cancellationToken, reserved).ConfigureAwait(true);
            if (openedMatch.CanAutoMove && openedMatch.Candidate is not null)
            {
                reserved.Add(openedMatch.Candidate.Hwnd);
            }
        }

        // The count covers successful launches, whether or not the new window was found
        // afterwards.
        return opened;
    }

    /// <summary>
    /// Restore the latest healthy snapshot with the requested mode.
    /// Returns an empty completed result when no restorable snapshot exists.
    /// </summary>
    public async Task<RestoreResult> RestoreLatestAsync(
        RestoreMode mode,
        CancellationToken cancellationToken = default,
        IProgress<ProjectDesk.Domain.Restore.RestoreProgress>? progress = null)
    {
        // Disabled mode returns an empty result with empty run and snapshot ids. No run is
        // persisted and no window is touched.
        if (mode == RestoreMode.Disabled)
        {
            return RestoreResult.FromWindowResults(
                Guid.Empty,
                Guid.Empty,
                DateTimeOffset.UtcNow,
                DateTimeOffset.UtcNow,
                Array.Empty<WindowRestoreResult>(),
                "Restauração desabilitada.");
        }

        // Uses the same source selection as planning, so restore and preview work from the same
        // snapshot.
        var snapshot = await ResolveRestoreSnapshotAsync(cancellationToken).ConfigureAwait(true);
        if (snapshot is null)
        {
            // The message says there is no snapshot to restore. The result has no run id because
            // nothing was executed.
            return RestoreResult.FromWindowResults(
                Guid.Empty,
                Guid.Empty,
                DateTimeOffset.UtcNow,
                DateTimeOffset.UtcNow,
                Array.Empty<WindowRestoreResult>(),
                "Não há snapshot para restaurar.");
        }

        // Planning and execution both happen inside RestoreAsync, with the resolved snapshot
        // passed through so it is not loaded twice.
        return await RestoreAsync(snapshot, mode, cancellationToken, progress).ConfigureAwait(true);
    }

    /// <summary>Plan the latest healthy snapshot without executing — used by the preview UI.</summary>
    public async Task<RestorePlan?> PlanLatestAsync(CancellationToken cancellationToken = default)
    {
        // Returns null rather than an empty plan when there is nothing to plan. No run is recorded
        // and no window is touched.
        var snapshot = await ResolveRestoreSnapshotAsync(cancellationToken).ConfigureAwait(true);
        if (snapshot is null)
        {
            return null;
        }

        return await PlanAsync(snapshot, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// The intended layout, not merely the last manually captured shape: an active intent is the
    /// durable desired state, the immutable snapshot is only its geometry/evidence baseline.
    /// </summary>
    private async Task<SessionSnapshot?> ResolveRestoreSnapshotAsync(CancellationToken cancellationToken)
    {
        // The intent path needs the layout repository, an active intent, its baseline snapshot and
        // at least one composed window. If any of these is missing, resolution falls back to the
        // plain snapshot path below.
        if (_layouts is not null)
        {
            var intent = await _layouts.GetActiveAsync(cancellationToken).ConfigureAwait(true);
            if (intent is not null)
            {
                var baseline = await _snapshots.GetByIdAsync(intent.SnapshotId, cancellationToken).ConfigureAwait(true);
                if (baseline is not null)
                {
                    var windows = new Dictionary<Guid, WindowSnapshot>();
                    // Dismissed entries are left out. Entries whose window snapshot is not found
                    // in the repository are dropped without an error, and entries that point at
                    // the same window id collapse into one dictionary slot.
                    foreach (var entry in intent.Entries.Where(e => e.State != LayoutEntryState.Dismissed))
                    {
                        var window = await _snapshots.GetWindowByIdAsync(entry.WindowSnapshotId, cancellationToken)
                            .ConfigureAwait(true);
                        if (window is not null)
                        {
                            windows[window.Id] = window;
                        }
                    }

                    // If every entry was dismissed or missing, the composed snapshot has no
                    // windows and is rejected, so an empty layout never replaces a real snapshot.
                    var composed = DesiredLayoutSnapshot.Compose(baseline, intent.Entries, windows);
                    if (composed.WindowSnapshots.Count > 0)
                    {
                        return composed;
                    }
                }
            }
        }

        // Both snapshots are read, and SnapshotRestoreSource.Choose decides between them; either
        // one may be null.
        var healthy = await _snapshots.GetLatestHealthyAsync(cancellationToken).ConfigureAwait(true);
        var latest = await _snapshots.GetLatestAsync(cancellationToken).ConfigureAwait(true);
        // Always prefer a healthy snapshot — restoring from a degraded checkpoint
        // reproduces the collapse we want to recover from.
        return SnapshotRestoreSource.Choose(healthy, latest);
    }

    /// <summary>Build the restore plan for a specific snapshot.</summary>
    public Task<RestorePlan> PlanAsync(SessionSnapshot snapshot, CancellationToken cancellationToken = default)
        => _planner.BuildAsync(snapshot, cancellationToken);

    /// <summary>
    /// Plan a restore scoped to a single participant (project area / workspace).
    /// Filters the snapshot's window list to that scope before building the plan.
    /// Windows whose <see cref="WindowSnapshot.IsGlobal"/> is true are skipped here —
    /// those go through the global restore planning instead.
    /// </summary>
    public async Task<RestorePlan?> PlanWorkspaceAsync(Guid projectSpaceId, CancellationToken cancellationToken = default)
    {
        var snapshot = await ResolveRestoreSnapshotAsync(cancellationToken).ConfigureAwait(true);
        if (snapshot is null)
        {
            return null;
        }

        // The filtered snapshot keeps the source Id, so the resulting plan still refers to the
        // original snapshot.
        var filtered = FilterSnapshotToWorkspace(snapshot, projectSpaceId);
        return await PlanAsync(filtered, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Copies the header fields and the monitor list, and keeps only the windows of the given
    /// project space that are not global. The monitor list is copied with ToList, while the window
    /// snapshot objects themselves are shared with the source.
    /// </summary>
    private static SessionSnapshot FilterSnapshotToWorkspace(SessionSnapshot source, Guid projectSpaceId) =>
        new()
        {
            Id = source.Id,
            CreatedAt = source.CreatedAt,
            UpdatedAt = source.UpdatedAt,
            Status = source.Status,
            WindowsBuild = source.WindowsBuild,
            MonitorTopologyHash = source.MonitorTopologyHash,
            IsAutomatic = source.IsAutomatic,
            IsHealthy = source.IsHealthy,
            RestoreSourceSnapshotId = source.RestoreSourceSnapshotId,
            MonitorSnapshots = source.MonitorSnapshots.ToList(),
            WindowSnapshots = source.WindowSnapshots
                .Where(w => w.ProjectSpaceId == projectSpaceId && !w.IsGlobal)
                .ToList()
        };

    /// <summary>
    /// Place the project main window back in its saved Windows virtual desktop.
    /// Returns <c>false</c> when the window cannot be identified in the snapshot
    /// or its placement does not complete — the caller then decides whether the startup is usable.
    /// </summary>
    public async Task<bool> RestoreOwnWindowAsync(nint hwnd, CancellationToken cancellationToken = default)
    {
        // A zero or destroyed handle fails at once, before any snapshot is read.
        if (hwnd == nint.Zero || !NativeMethods.IsWindow(hwnd))
        {
            return false;
        }

        var snapshot = await ResolveRestoreSnapshotAsync(cancellationToken).ConfigureAwait(true);
        if (snapshot is null)
        {
            return false;
        }

        // The saved entry with the largest area wins, and ties go to the lowest ZOrderIndex; a
        // missing width or height counts as 0. Example: a 1920x1080 entry beats an 800x600 one
        // even if the smaller one has a lower z-order.
        var saved = snapshot.WindowSnapshots
            .Where(w => ProjectDeskWindow.IsSelfMainWindow(w.ProcessName, w.ExecutablePath, w.WindowTitle))
            .OrderByDescending(w => (w.Width ?? 0) * (w.Height ?? 0))
            .ThenBy(w => w.ZOrderIndex)
            .FirstOrDefault();
        if (saved is null)
        {
            return false;
        }

        try
        {
            // A global window passes no scope. A project-area window limits reconciliation to its
            // own space, and that space's desktop may be created because allowCreate is true.
            var scope = saved.IsGlobal ? null : new HashSet<Guid> { saved.ProjectSpaceId };
            var desktopMap = await _reconciler.ReconcileAsync(cancellationToken, scope, allowCreate: true).ConfigureAwait(true);
            var liveDesktops = (await _desktops.GetDesktopsAsync(cancellationToken).ConfigureAwait(true))
                .ToDictionary(d => d.Id);

            // Reuse the normal placement path (safe mode off).
            var claimed = new HashSet<nint>();
            var result = await PlaceExistingHwndAsync(
                saved, snapshot, hwnd, desktopMap, liveDesktops, claimed,
                cancellationToken: cancellationToken, safeMode: false).ConfigureAwait(true);
            // PlaceExistingHwndAsync returns only Succeeded, Partial or Skipped, so in practice
            // only Succeeded counts as restored here.
            var restored = result.Status is RestoreWindowState.Succeeded
                or RestoreWindowState.MatchedExisting;
            if (restored)
            {
                LogBootstrap.Restore.Information(
                    "Own window restored to desktop {Desktop} (status {Status}).",
                    saved.WindowsDesktopGuid, result.Status);
            }
            else
            {
                LogBootstrap.Restore.Warning(
                    "Own window restore did not complete: {Status} {Message}",
                    result.Status, result.Message);
            }

            return restored;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            LogBootstrap.Restore.Warning(exception, "Own window restore failed.");
            return false;
        }
    }

    public async Task<RestoreResult> RestoreAsync(
        SessionSnapshot snapshot,
        RestoreMode mode = RestoreMode.Full,
        CancellationToken cancellationToken = default,
        IProgress<ProjectDesk.Domain.Restore.RestoreProgress>? progress = null)
    {
        // A null snapshot throws before any planning is done.
        ArgumentNullException.ThrowIfNull(snapshot);
        var plan = await PlanAsync(snapshot, cancellationToken).ConfigureAwait(true);
        // The snapshot is passed along so ExecuteAsync does not reload it by the plan's
        // SnapshotId.
        return await ExecuteAsync(plan, snapshot, cancellationToken, progress).ConfigureAwait(true);
    }

    /// <summary>
    /// Execute a previously built (and possibly user-reviewed) restore plan.
    /// </summary>
    public async Task<RestoreResult> ExecuteAsync(
        RestorePlan plan,
        SessionSnapshot? snapshot = null,
        CancellationToken cancellationToken = default,
        IProgress<ProjectDesk.Domain.Restore.RestoreProgress>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Only when the caller gave no snapshot is it loaded from the repository by the plan's
        // snapshot id.
        snapshot ??= await _snapshots.GetByIdAsync(plan.SnapshotId, cancellationToken).ConfigureAwait(true);
        if (snapshot is null)
        {
            return RestoreResult.FromWindowResults(
                Guid.Empty,
                plan.SnapshotId,
                DateTimeOffset.UtcNow,
                DateTimeOffset.UtcNow,
                Array.Empty<WindowRestoreResult>(),
                "Snapshot do plano não encontrado.");
        }

        // From here on, the snapshot is the composition driven by the plan items. The savedById
        // lookup, the run record and the enforcer activation all use this composed snapshot.
        snapshot = DesiredLayoutSnapshot.ComposeFromPlan(snapshot, plan.Items);

        var started = DateTimeOffset.UtcNow;
        // The health probe is read once per run. safeMode may still become true later in this run
        // if listing the live desktops fails.
        var health = GetVirtualDesktopHealth();
        var safeMode = health.SafeMode;
        // The local function captures the safeMode variable, so reports sent after a later switch
        // to safe mode carry the updated flag.
        void Report(ProjectDesk.Domain.Restore.RestoreProgressStage stage, int current, int total, string? title = null, string? message = null) =>
            progress?.Report(new ProjectDesk.Domain.Restore.RestoreProgress(stage, current, total, title, message, safeMode));
        // TotalWindows counts every plan item, disabled ones included. The failure path below
        // derives FailedWindows from this total.
        var run = new RestoreRun
        {
            Id = Guid.NewGuid(),
            SnapshotId = snapshot.Id,
            StartedAt = started,
            Status = "Running",
            TotalWindows = plan.Items.Count
        };
        // The run is stored as Running before any window is touched, so it is on record even if
        // the run never reaches its final upsert.
        await _runs.UpsertAsync(run, cancellationToken).ConfigureAwait(true);

        // Pause background monitoring and the layout enforcer's passes while the restore reshapes
        // which HWNDs belong to which Windows virtual area.
        var monitoringWasRunning = _monitoring?.IsRunning ?? false;
        // Both flags are read before the pause and stop calls below, which change what IsRunning
        // reports.
        var enforcerWasRunning = _layoutEnforcer?.IsRunning ?? false;
        // Both are resumed in the finally block only if they were running before, so a monitor
        // the caller had paused stays paused.
        _monitoring?.Pause();
        _layoutEnforcer?.Stop();

        var results = new List<WindowRestoreResult>();
        // Shared by every item in this run. Each HWND that appears in a result is added to it, so
        // later items cannot match or place that HWND again.
        var claimed = new HashSet<nint>();
        // Progress for restored windows is reported against the enabled count. Disabled items are
        // still recorded as Skipped results.
        var enabledTotal = plan.Items.Count(i => i.Enabled);
        try
        {
            Report(ProjectDesk.Domain.Restore.RestoreProgressStage.Starting, 0, enabledTotal,
                message: safeMode ? health.Reason : null);
            LogBootstrap.Restore.Information(
                "Restore run {RunId} executing plan {PlanId} for snapshot {SnapshotId} ({Count} windows, reuse={Reuse}, launch={Launch}, ambiguous={Ambiguous}, safeMode={SafeMode}).",
                run.Id, plan.Id, snapshot.Id, plan.Items.Count,
                plan.Counters.Reused, plan.Counters.Launched, plan.Counters.Ambiguous, safeMode);
            if (safeMode)
            {
                LogBootstrap.Restore.Warning(
                    "Virtual desktop safe mode active: {Reason}",
                    health.Reason);
            }

            // The matcher's desktop cache is cleared so this run starts without cached desktop
            // data from earlier calls.
            _matcher.ClearDesktopCache();
            // Safe mode: do not create desktops up front — restore windows to the current area.
            var desktopScope = plan.Items
                .Where(i => i.Enabled && !i.Saved.IsGlobal)
                .Select(i => i.Saved.ProjectSpaceId)
                .ToHashSet();
            Report(ProjectDesk.Domain.Restore.RestoreProgressStage.ReconcilingDesktops, 0, enabledTotal,
                message: safeMode ? "Safe mode: sem criar áreas virtuais." : "Reconciliando áreas…");
            // Only the project spaces of enabled, non-global items are reconciled. In safe mode no
            // new desktops are created, and windows without a mapped desktop keep the area they
            // are on.
            var desktopMap = await _reconciler.ReconcileAsync(
                cancellationToken,
                requiredSpaceIds: desktopScope,
                allowCreate: !safeMode).ConfigureAwait(true);
            // The space names for the same scope replace the previous run's names. Result reads
            // them to fill ProjectName.
            _spaceNames = (await _reconciler.PreviewAsync(cancellationToken, desktopScope).ConfigureAwait(true))
                .Spaces.ToDictionary(space => space.ProjectSpaceId, space => space.Name);

            // Stays empty if listing fails. In that case ResolveTargetDesktop can never accept a
            // stored desktop GUID and falls back to the project map.
            var liveDesktops = new Dictionary<Guid, VirtualDesktopInfo>();
            try
            {
                var desktops = await _desktops.GetDesktopsAsync(cancellationToken).ConfigureAwait(true);
                liveDesktops = desktops.ToDictionary(d => d.Id);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // A listing failure switches the rest of the run to safe mode, so no pin or move
                // calls are made. It is logged once, and only when safe mode was not already on.
                if (!safeMode)
                {
                    safeMode = true;
                    LogBootstrap.Restore.Warning(exception, "GetDesktops failed — continuing in safe mode (no VD moves).");
                }
            }
            var pendingCount = 0;

            var index = 0;
            var processedEnabled = 0;
            var savedById = snapshot.WindowSnapshots.ToDictionary(w => w.Id);
            // Items run in ascending RestorePriority, then ascending ZOrderIndex. Example:
            // priority 0 with z-order 3 runs before priority 1 with z-order 0.
            foreach (var item in plan.Items.OrderBy(i => i.Saved.RestorePriority).ThenBy(i => i.Saved.ZOrderIndex))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Every fourth item (the 4th, 8th and so on) waits 1 ms. Since the await resumes
                // on the captured context, queued work such as progress updates can run during a
                // long plan.
                if (++index % 4 == 0)
                {
                    await Task.Delay(1, cancellationToken).ConfigureAwait(true);
                }

                // An item unchecked in the preview becomes Skipped and keeps the plan's score and
                // classification; it does not count toward processedEnabled.
                if (!item.Enabled)
                {
                    results.Add(Result(item.Saved, RestoreWindowState.Skipped,
                        new WindowMatch(null, null, item.MatchScore, item.MatchClassification, false),
                        "Ação desmarcada na prévia."));
                    continue;
                }

                processedEnabled++;
                // The window from the composed snapshot is preferred; the plan's own copy is used
                // when its id is missing there.
                if (!savedById.TryGetValue(item.WindowSnapshotId, out var savedForProgress))
                {
                    savedForProgress = item.Saved;
                }
                Report(ProjectDesk.Domain.Restore.RestoreProgressStage.RestoringWindow,
                    processedEnabled, enabledTotal,
                    title: savedForProgress.WindowTitle ?? savedForProgress.ProcessName,
                    message: $"Restaurando {processedEnabled}/{enabledTotal}");

                // An Ignore action anywhere in the item skips the whole item, whatever other
                // actions it also holds.
                if (item.Actions.Any(a => a.Kind == PlannedActionKind.Ignore))
                {
                    results.Add(Result(savedForProgress, RestoreWindowState.Skipped,
                        new WindowMatch(null, null, item.MatchScore, item.MatchClassification, false),
                        item.Summary ?? "Ignorada pelo plano."));
                    continue;
                }

                // Ambiguity guard: never move among duplicates.
                if (item.MatchClassification == MatchClassification.Ambiguous
                    && item.Actions.Any(a => a.Kind == PlannedActionKind.Launch))
                {
                    // An ambiguous item that would launch and has no reuse action is stopped here
                    // with RequiresUserAction. An ambiguous item that also has ReuseExisting falls
                    // through, and RestoreWindowAsync matches it again.
                    if (!item.Actions.Any(a => a.Kind is PlannedActionKind.ReuseExisting))
                        {
                            results.Add(Result(savedForProgress, RestoreWindowState.RequiresUserAction,
                                new WindowMatch(null, null, item.MatchScore, item.MatchClassification, false),
                                item.Summary ?? "Há mais de uma janela compatível; nenhuma foi movida."));
                            continue;
                        }
                }

                // deferredPass is false, so a window that has not appeared yet is reported at once
                // instead of being waited for in a short poll.
                var result = await RestoreWindowAsync(savedForProgress, snapshot, desktopMap, liveDesktops, claimed, cancellationToken,
                    deferredPass: false, safeMode: safeMode).ConfigureAwait(true);
                results.Add(result);
                // Any result that carries an HWND is claimed, Partial ones included. Only results
                // without an HWND can count as pending for the continuous layout.
                if (result.MatchedHwnd is { } claimedHwnd and not 0)
                {
                    claimed.Add((nint)claimedHwnd);
                }
                else if (IsDeferredCandidate(result))
                {
                    pendingCount++;
                }
            }

            Report(ProjectDesk.Domain.Restore.RestoreProgressStage.Finishing, enabledTotal, enabledTotal,
                message: "Ativando layout contínuo…");

            var finished = DateTimeOffset.UtcNow;
            // Example: with 2 pending windows the summary is the partial-restore message. In safe
            // mode the safe-mode note is appended to it, or stands alone when nothing is pending.
            var summary = pendingCount > 0
                ? $"Restauração parcial: {pendingCount} janela(s) serão posicionadas quando aparecerem (layout contínuo)."
                : null;
            if (safeMode)
            {
                // If the probe reported safe mode, its reason is used. Otherwise safe mode was
                // entered in this run because the desktop listing failed, and a generic note is
                // used.
                var safeNote = health.SafeMode ? health.Reason : "Safe mode VD ativo nesta execução.";
                summary = summary is null ? safeNote : $"{summary} {safeNote}";
            }

            var response = RestoreResult.FromWindowResults(run.Id, snapshot.Id, started, finished, results, summary);

            run.FinishedAt = finished;
            run.Status = response.OverallStatus.ToString();
            run.RestoredWindows = response.RestoredWindows;
            run.PartialWindows = response.PartialWindows;
            run.FailedWindows = response.FailedWindows;
            // The per-window results are stored as JSON in the run record, next to the counts
            // taken from the aggregated response.
            run.DetailsJson = JsonSerializer.Serialize(response.Windows);
            await _runs.UpsertAsync(run, cancellationToken).ConfigureAwait(true);
            // The enforcer is activated only after the run record is saved. It receives the
            // results and the claimed HWNDs, so it can take over the windows that are still
            // pending.
            if (_layoutEnforcer is not null)
            {
                // Only present the contractual idle layout once the driven restore has reported.
                await _layoutEnforcer.ActivateFromRestoreAsync(snapshot, results, claimed, cancellationToken)
                    .ConfigureAwait(true);
                await _layoutEnforcer.ApplyNowAsync(cancellationToken).ConfigureAwait(true);
            }
            Report(ProjectDesk.Domain.Restore.RestoreProgressStage.Completed, enabledTotal, enabledTotal, message: response.OverallStatus.ToString());

            LogBootstrap.Restore.Information(
                "Restore run {RunId} finished ({Status}): restored={Restored}, pending={Pending}, partial={Partial}, failed={Failed}.",
                run.Id, run.Status, run.RestoredWindows, pendingCount, run.PartialWindows, run.FailedWindows);

            return response;
        }
        catch (OperationCanceledException)
        {
            // The counts are rebuilt from the results gathered so far; items never reached are not
            // counted in any of them.
            LogBootstrap.Restore.Warning("Restore run {RunId} cancelled.", run.Id);
            run.FinishedAt = DateTimeOffset.UtcNow;
            run.Status = "Cancelled";
            run.RestoredWindows = results.Count(r => r.Status is RestoreWindowState.Succeeded or RestoreWindowState.MatchedExisting);
            run.PartialWindows = results.Count(r => r.Status == RestoreWindowState.Partial);
            run.FailedWindows = results.Count(r => r.Status == RestoreWindowState.Failed);
            run.DetailsJson = JsonSerializer.Serialize(results);
            try
            {
                // CancellationToken.None is used because the run's own token is already cancelled.
                // Failures of this upsert are swallowed so the cancelled result is still returned.
                await _runs.UpsertAsync(run, CancellationToken.None).ConfigureAwait(true);
            }
            catch
            {
                // best effort
            }

            // The enforcer is activated with the partial results only when at least one item was
            // processed. Unlike the completed path, ApplyNowAsync is not called here.
            if (_layoutEnforcer is not null && results.Count > 0)
            {
                try
                {
                    await _layoutEnforcer.ActivateFromRestoreAsync(
                        snapshot, results, claimed, CancellationToken.None).ConfigureAwait(true);
                }
                catch
                {
                    // best effort
                }
            }

            // results.Count includes disabled items recorded as Skipped, so the reported current
            // value can differ from processedEnabled.
            Report(ProjectDesk.Domain.Restore.RestoreProgressStage.Cancelled, results.Count, enabledTotal, message: "Restauração cancelada.");
            return RestoreResult.FromWindowResults(run.Id, snapshot.Id, started, run.FinishedAt,
                results, "Restauração cancelada pelo usuário.");
        }
        catch (Exception exception)
        {
            LogBootstrap.Restore.Error(exception, "Restore run {RunId} failed.", run.Id);
            run.FinishedAt = DateTimeOffset.UtcNow;
            run.Status = "Failed";
            // Every window not restored counts as failed, including items never reached. Example:
            // 10 items with 3 restored before the error gives 7 failed.
            run.FailedWindows = run.TotalWindows - results.Count(r => r.Status is RestoreWindowState.Succeeded or RestoreWindowState.MatchedExisting);
            await _runs.UpsertAsync(run, CancellationToken.None).ConfigureAwait(true);
            Report(ProjectDesk.Domain.Restore.RestoreProgressStage.Failed, results.Count, enabledTotal, message: exception.Message);
            return RestoreResult.FromWindowResults(run.Id, snapshot.Id, started, run.FinishedAt,
                results, exception.Message);
        }
        finally
        {
            // Runs on every exit path, including cancellation and failure. Only services that were
            // running at the start are brought back.
            if (monitoringWasRunning)
            {
                _monitoring?.Resume();
            }

            if (enforcerWasRunning)
            {
                _layoutEnforcer?.Start();
            }
        }
    }

    /// <summary>
    /// Attach one specific, already live window to a saved slot and apply its placement.
    /// </summary>
    public async Task<WindowRestoreResult> PlaceExistingHwndAsync(
        WindowSnapshot saved,
        SessionSnapshot session,
        nint hwnd,
        IReadOnlyDictionary<Guid, Guid> projectToDesktop,
        IReadOnlyDictionary<Guid, VirtualDesktopInfo> liveDesktops,
        ISet<nint> claimed,
        CancellationToken cancellationToken = default,
        bool safeMode = false)
    {
        ArgumentNullException.ThrowIfNull(saved);
        ArgumentNullException.ThrowIfNull(session);
        // An HWND already used in this run is refused as Skipped with no handle, so its earlier
        // owner keeps it.
        if (claimed.Contains(hwnd))
        {
            return Result(saved, RestoreWindowState.Skipped,
                new WindowMatch(null, null, 0, MatchClassification.None, false), "HWND já atribuído a outra entrada.");
        }

        if (_geometryResolver is not null)
        {
            // The resolved snapshot replaces saved for everything that follows, including the
            // Result fields.
            saved = await _geometryResolver.ResolveAsync(saved, cancellationToken).ConfigureAwait(true);
        }

        var adapter = _adapters.FirstOrDefault(a => a.AdapterId == saved.AdapterId);
        // The match is synthetic: the caller picked the HWND, so it is scored 1.0 and Secure. Its
        // candidate comes from GetWindow and may be null.
        var match = new WindowMatch(_windows.GetWindow(hwnd), adapter, 1.0, MatchClassification.Secure, CanAutoMove: true);
        try
        {
            string? safeNote = null;
            if (!safeMode)
            {
                // Coherence reconciliation up front: if the window's pinned state differs from the
                // saved one, fix that before anything else; a project-area window is then moved and verified.
                var liveIsGlobal = await _desktops.IsWindowPinnedAsync(hwnd, cancellationToken).ConfigureAwait(true);
                // The live pinned state is made to match the saved one first. A global window is
                // pinned, and a project window is unpinned.
                if (saved.IsGlobal != liveIsGlobal)
                {
                    await _desktops.SetWindowPinnedAsync(hwnd, saved.IsGlobal, cancellationToken).ConfigureAwait(true);
                }

                // A stored desktop that still exists wins; otherwise the project-space map is
                // used.
                var targetDesktop = ResolveTargetDesktop(saved, projectToDesktop, liveDesktops);
                if (targetDesktop is { } desktopId)
                {
                    if (!saved.IsGlobal)
                    {
                        // The pin state is read again after the correction above. A project window
                        // that is still pinned is unpinned before the move.
                        var currentlyPinned = await _desktops.IsWindowPinnedAsync(hwnd, cancellationToken).ConfigureAwait(true);
                        if (currentlyPinned)
                        {
                            await _desktops.SetWindowPinnedAsync(hwnd, false, cancellationToken).ConfigureAwait(true);
                        }

                        // When the move cannot be verified, the result is Partial with the HWND.
                        // Placement and internal state are not applied, and the handle is not
                        // added to claimed here.
                        var moved = await MoveAndVerifyAsync(hwnd, desktopId, cancellationToken).ConfigureAwait(true);
                        if (!moved)
                        {
                            return Result(saved, RestoreWindowState.Partial, match, "Janela encontrada, mas não ficou na área de trabalho alvo.", hwnd);
                        }
                    }
                }

                // Without a resolved desktop a project window is still placed, and the result
                // carries a note saying so.
                if (targetDesktop is null && !saved.IsGlobal)
                {
                    safeNote = "Janela posicionada, mas desktop alvo não foi resolvido.";
                }
            }
            else
            {
                safeNote = "Safe mode VD: pin/move de área omitidos.";
            }

            // Geometry is applied after the desktop move. The guard is then told about this HWND.
            await RestorePlacementAsync(hwnd, saved, session, cancellationToken).ConfigureAwait(true);
            _selfMoveGuard?.NoteSelfMove(hwnd);

            var window = _windows.GetWindow(hwnd);
            if (adapter is not null && window is not null)
            {
                // The adapter restores the window's internal state only when both the adapter and
                // the live window are available.
                await adapter.RestoreInternalStateAsync(saved, window, cancellationToken).ConfigureAwait(true);
            }

            // Only a successful placement claims the HWND inside this method.
            claimed.Add(hwnd);
            return Result(saved, RestoreWindowState.Succeeded, match, safeNote, hwnd);
        }
        catch (Exception exception)
        {
            // Any exception, including OperationCanceledException from the token, becomes a
            // Partial result carrying its message and the HWND.
            return Result(saved, RestoreWindowState.Partial, match, exception.Message, hwnd);
        }
    }

    /// <summary>
    /// Recognises a pending window by its message text. Only the PreferExistingWindows and
    /// deferred-wait results of RestoreWindowAsync contain this phrase, so changing those messages
    /// stops them from counting as pending.
    /// </summary>
    private static bool IsDeferredCandidate(WindowRestoreResult result) =>
        result.Status == RestoreWindowState.RequiresUserAction
        && result.Message?.Contains("ainda não apareceu", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Checks run in a fixed order: layout noise, then the own main window, then the own overlay,
    /// then matching. After that comes launching or waiting, and finally pinning, moving, placement
    /// and internal state.
    /// </summary>
    private async Task<WindowRestoreResult> RestoreWindowAsync(
        WindowSnapshot saved,
        SessionSnapshot session,
        IReadOnlyDictionary<Guid, Guid> projectToDesktop,
        IReadOnlyDictionary<Guid, VirtualDesktopInfo> liveDesktops,
        ISet<nint> claimed,
        CancellationToken cancellationToken,
        bool deferredPass = false,
        bool safeMode = false)
    {
        // Auxiliary system windows are not restored.
        if (ProjectDeskWindow.IsLayoutNoise(saved.ProcessName, saved.ExecutablePath, saved.WindowTitle, saved.WindowClass))
        {
            return Result(saved, RestoreWindowState.Skipped,
                new WindowMatch(null, null, 0, MatchClassification.None, false), "Janela auxiliar do sistema ignorada.");
        }

        // The own main window is looked for only among windows of this process. The wait is 20 s
        // on a normal pass and 400 ms on a deferred pass, and the window is then placed through
        // PlaceExistingHwndAsync.
        if (ProjectDeskWindow.IsSelfMainWindow(saved.ProcessName, saved.ExecutablePath, saved.WindowTitle))
        {
            var selfHwnd = await WaitForWindowAsync(
                saved,
                Environment.ProcessId,
                deferredPass ? TimeSpan.FromMilliseconds(400) : TimeSpan.FromSeconds(20),
                claimed,
                cancellationToken).ConfigureAwait(true);
            if (selfHwnd is null)
            {
                return Result(saved, RestoreWindowState.RequiresUserAction,
                    new WindowMatch(null, null, 0, MatchClassification.None, false),
                    "Janela do WorkspaceRestore ainda não disponível para mover.");
            }

            return await PlaceExistingHwndAsync(saved, session, selfHwnd.Value, projectToDesktop, liveDesktops, claimed,
                cancellationToken, safeMode).ConfigureAwait(true);
        }

        if (ProjectDeskWindow.IsSelfOverlay(saved.WindowTitle))
        {
            return Result(saved, RestoreWindowState.Skipped,
                new WindowMatch(null, null, 0, MatchClassification.None, false), "Overlay do WorkspaceRestore ignorado.");
        }

        var desktopId = ResolveTargetDesktop(saved, projectToDesktop, liveDesktops);
        // Claimed HWNDs are excluded, and the resolved desktop is passed as a hint, which may be
        // null.
        var match = await _matcher.MatchAsync(saved, _windows.EnumerateManageableWindows(), cancellationToken, claimed, desktopId).ConfigureAwait(true);
        // A candidate that is not uniquely identified stops the item without moving anything, even
        // when a launch would otherwise follow.
        if (match.Candidate is not null && !match.UniquelyIdentified)
        {
            return Result(saved, RestoreWindowState.RequiresUserAction, match,
                "Há mais de uma janela compatível; nenhuma foi movida.");
        }

        // Only an auto-movable candidate is used. A weaker candidate leads to the launch paths
        // below, with no HWND.
        nint? hwnd = match.CanAutoMove ? match.Candidate?.Hwnd : null;
        // The matcher's adapter is preferred; otherwise the adapter is looked up by the saved
        // AdapterId.
        var adapter = match.Adapter ?? _adapters.FirstOrDefault(a => a.AdapterId == saved.AdapterId);
        // A window found before launching reports MatchedExisting; launched and awaited windows
        // set this flag and report Succeeded.
        var launched = false;

        if (hwnd is null)
        {
            if (adapter is null)
            {
                return Result(saved, RestoreWindowState.Failed, match, "Adaptador não disponível.");
            }

            // The launch plan decides between waiting for the app's own session restore, asking
            // the user, and launching the program here.
            LaunchPlan plan = await adapter.CreateLaunchPlanAsync(saved, null, cancellationToken).ConfigureAwait(true);
            if (plan.PreferExistingWindows)
            {
                // The app restores its own session; no second instance is started here.
                if (deferredPass)
                {
                    // A deferred pass polls for 400 ms for a window of any process. A window found
                    // this way reports Succeeded, not MatchedExisting.
                    var appRestoredHwnd = await WaitForWindowAsync(saved, null, TimeSpan.FromMilliseconds(400), claimed, cancellationToken, desktopId).ConfigureAwait(true);
                    if (appRestoredHwnd is null)
                    {
                        return Result(saved, RestoreWindowState.RequiresUserAction, match,
                            "Janela ainda não apareceu (o app deve restaurar a própria sessão). Nenhuma nova instância foi iniciada.");
                    }

                    hwnd = appRestoredHwnd;
                    launched = true;
                }
                else
                {
                    // On a normal pass nothing is waited for. ExecuteAsync counts this result as
                    // pending through IsDeferredCandidate, and the layout enforcer then takes
                    // over.
                    return Result(saved, RestoreWindowState.RequiresUserAction, match,
                        "Janela ainda não apareceu (o app deve restaurar a própria sessão). Nenhuma nova instância foi iniciada.");
                }
            }
            else
            {
                if (deferredPass)
                {
                    // As in the branch above, a deferred pass only waits briefly and never
                    // launches.
                    var existing = await WaitForWindowAsync(saved, null, TimeSpan.FromMilliseconds(400), claimed, cancellationToken, desktopId).ConfigureAwait(true);
                    if (existing is null)
                    {
                return Result(saved, RestoreWindowState.RequiresUserAction, match,
                    "Janela ainda não apareceu (o app deve restaurar a própria sessão). Nenhuma nova instância foi iniciada.");
                    }

                    hwnd = existing;
                    launched = true;
                }
                else if (plan.RequiresUserLaunch || string.IsNullOrWhiteSpace(plan.Executable))
                {
                    // Nothing to launch, as in the planner: the user opens the program.
                    return Result(saved, RestoreWindowState.RequiresUserAction, match, plan.Notes ?? "Requer lançamento manual.");
                }
                else
                {
                    // The launch is tagged as an explicit restore with the window's logical key.
                    // The empty fallback executable cannot occur here, because the blank case
                    // returned just above.
                    var launchRequest = new ContentLaunchRequest(
                        plan.Executable ?? string.Empty,
                        plan.Arguments,
                        plan.WorkingDirectory,
                        Reason: "explicit-restore",
                        LogicalWindowKey: saved.LogicalWindowKey,
                        Policy: RestoreExecutionPolicy.ExplicitRestore);

                    var launchResult = await _launcher
                        .LaunchAsync(launchRequest, cancellationToken)
                        .ConfigureAwait(true);

                    // A failed launch reports Failed with the launcher's message and no HWND.
                    if (!launchResult.Success)
                    {
                        return Result(saved, RestoreWindowState.Failed, match, launchResult.Message);
                    }

                    // The plan's wait time is clamped to 1–5 s. Example: 30 s becomes 5 s, 500 ms
                    // becomes 1 s, and 3 s is kept.
                    var timeout = plan.WaitTimeout > TimeSpan.FromSeconds(5)
                        ? TimeSpan.FromSeconds(5)
                        : plan.WaitTimeout;

                    if (timeout < TimeSpan.FromSeconds(1))
                    {
                        timeout = TimeSpan.FromSeconds(1);
                    }

                    // Only windows of the launched process id are considered, and they must match
                    // the saved executable path or process name.
                    hwnd = await WaitForWindowAsync(
                        saved,
                        launchResult.ProcessId,
                        timeout,
                        claimed,
                        cancellationToken,
                        desktopId).ConfigureAwait(true);

                    // The program started but no window was found in time, so the result is
                    // Partial with no HWND.
                    if (hwnd is null)
                    {
                        return Result(saved, RestoreWindowState.Partial, match,
                            "Aplicativo iniciado, mas a janela não foi localizada.");
                    }

                    launched = true;
                }
            }
        }

        try
        {
            string? safeNote = null;
            if (!safeMode)
            {
                // Move to the target desktop first; placement runs last.
                //
                // Coherence reconciliation: the live pin state must match the saved one, and a
                // project-area window must end up on its resolved desktop, regardless of what
                // the adapter restored on its own.
                var liveIsGlobal = await _desktops.IsWindowPinnedAsync(hwnd.Value, cancellationToken).ConfigureAwait(true);
                // The pin state is reconciled just as in PlaceExistingHwndAsync, whether the
                // window was found or launched.
                if (saved.IsGlobal != liveIsGlobal)
                {
                    await _desktops.SetWindowPinnedAsync(hwnd.Value, saved.IsGlobal, cancellationToken).ConfigureAwait(true);
                }

                if (desktopId is { } targetDesktopId)
                {
                    if (!saved.IsGlobal)
                    {
                        var currentlyPinned = await _desktops.IsWindowPinnedAsync(hwnd.Value, cancellationToken).ConfigureAwait(true);
                        if (currentlyPinned)
                        {
                            await _desktops.SetWindowPinnedAsync(hwnd.Value, false, cancellationToken).ConfigureAwait(true);
                        }

                        // A project window that stays off its target desktop after both move
                        // attempts is reported Partial, and placement is skipped.
                        var moved = await MoveAndVerifyAsync(hwnd.Value, targetDesktopId, cancellationToken).ConfigureAwait(true);
                        if (!moved)
                        {
                            return Result(saved, RestoreWindowState.Partial, match, "Janela encontrada, mas não ficou na área de trabalho alvo.", hwnd);
                        }
                    }
                }

                // A project window with no resolved desktop is still placed, with a note in the
                // result.
                if (desktopId is null && !saved.IsGlobal)
                {
                    safeNote = "Janela posicionada, mas desktop alvo não foi resolvido.";
                }
            }
            else
            {
                safeNote = "Safe mode VD: pin/move de área omitidos.";
            }

            // Geometry runs last, so a desktop move cannot undo the saved size and position.
            await RestorePlacementAsync(hwnd.Value, saved, session, cancellationToken).ConfigureAwait(true);

            var window = _windows.GetWindow(hwnd.Value);
            if (adapter is not null && window is not null)
            {
                await adapter.RestoreInternalStateAsync(saved, window, cancellationToken).ConfigureAwait(true);
            }

            // Example: a window found by the first match reports MatchedExisting, while one
            // launched or found by waiting reports Succeeded.
            return Result(saved, launched ? RestoreWindowState.Succeeded : RestoreWindowState.MatchedExisting,
                match, safeNote, hwnd);
        }
        catch (Exception exception)
        {
            // Failures after the window is known, such as pin, move, placement or adapter errors,
            // become Partial. The HWND is kept so ExecuteAsync still claims it.
            return Result(saved, RestoreWindowState.Partial, match, exception.Message, hwnd);
        }
    }

    /// <summary>
    /// The stored desktop GUID is used only while that desktop still exists. Example: stored
    /// desktop A is gone and project P maps to B, so the result is B. With no live match and no
    /// mapping the result is null.
    /// </summary>
    internal static Guid? ResolveTargetDesktop(
        WindowSnapshot saved,
        IReadOnlyDictionary<Guid, Guid> projectToDesktop,
        IReadOnlyDictionary<Guid, VirtualDesktopInfo> liveDesktops)
    {
        if (saved.WindowsDesktopGuid is { } stored && liveDesktops.ContainsKey(stored))
        {
            return stored;
        }

        return projectToDesktop.TryGetValue(saved.ProjectSpaceId, out var mapped) ? mapped : null;
    }

    /// <summary>
    /// Move a window onto <paramref name="desktopId"/> and wait for it to settle until confirmed.
    /// Retry once if the IVirtualDesktopManager drops the first call — without verification the window may stay on a neighboring desktop.
    /// </summary>
    private async Task<bool> MoveAndVerifyAsync(nint hwnd, Guid desktopId, CancellationToken cancellationToken)
    {
        // The first move is checked after an 80 ms pause by reading the window's desktop back.
        await _desktops.MoveWindowAsync(hwnd, desktopId, cancellationToken).ConfigureAwait(true);
        await Task.Delay(80, cancellationToken).ConfigureAwait(true);
        var actual = await _desktops.GetDesktopIdForWindowAsync(hwnd, cancellationToken).ConfigureAwait(true);
        if (actual is { } id && id == desktopId)
        {
            return true;
        }

        // The second attempt waits 120 ms before checking. A null desktop id counts as a failed
        // move, and a failure costs at least 200 ms of pauses in total.
        await _desktops.MoveWindowAsync(hwnd, desktopId, cancellationToken).ConfigureAwait(true);
        await Task.Delay(120, cancellationToken).ConfigureAwait(true);
        actual = await _desktops.GetDesktopIdForWindowAsync(hwnd, cancellationToken).ConfigureAwait(true);
        if (actual is { } id2 && id2 == desktopId)
        {
            return true;
        }

        LogBootstrap.Restore.Warning(
            "Window 0x{Hwnd:X} expected desktop {Expected} but is on {Actual}.",
            hwnd, desktopId, actual);
        return false;
    }

    private async Task<nint?> WaitForWindowAsync(
        WindowSnapshot saved,
        int? processId,
        TimeSpan timeout,
        ISet<nint> claimed,
        CancellationToken cancellationToken,
        Guid? expectedDesktopId = null)
    {
        // Polls every 200 ms until the deadline. Example: a 1 s timeout allows about five polls. A
        // zero or negative timeout returns null without polling.
        var until = DateTimeOffset.UtcNow + timeout;
        while (DateTimeOffset.UtcNow < until)
        {
            // Candidates are unclaimed windows of the given process, or of any process when none
            // is given, whose executable path or process name matches the saved one, ignoring
            // case.
            var candidates = _windows
                .EnumerateManageableWindows()
                .Where(w => !claimed.Contains(w.Hwnd))
                .Where(w => (!processId.HasValue || w.ProcessId == processId.Value)
                    && (string.Equals(w.ExecutablePath, saved.ExecutablePath, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(w.ProcessName, saved.ProcessName, StringComparison.OrdinalIgnoreCase)))
                .ToArray();
            var match = await _matcher.MatchAsync(saved, candidates, cancellationToken, claimed, expectedDesktopId).ConfigureAwait(true);
            if (match is { CanAutoMove: true, Candidate: not null })
            {
                return match.Candidate.Hwnd;
            }

            // Also accepted is a lone filtered candidate whose score reaches the ambiguous
            // threshold, even when the matcher would not auto-move it.
            if (match.Candidate is not null && candidates.Length == 1 && match.Score >= MatchScore.AmbiguousThreshold)
            {
                return match.Candidate.Hwnd;
            }

            await Task.Delay(200, cancellationToken).ConfigureAwait(true);
        }

        return null;
    }

    private async Task RestorePlacementAsync(nint hwnd, WindowSnapshot saved, SessionSnapshot session, CancellationToken cancellationToken)
    {
        // The current monitors are captured again for every placement, so display changes during
        // the run are taken into account.
        var currentMonitors = _monitorMapper.CaptureMonitors(Guid.Empty);
        // Looks up the saved monitor record by stable id (only when the window has one), by
        // monitor key, or by a device path equal to the window's monitor key.
        var snapshotMonitor = session.MonitorSnapshots.FirstOrDefault(m =>
            (!string.IsNullOrWhiteSpace(saved.StableMonitorId) && string.Equals(m.StableMonitorId, saved.StableMonitorId, StringComparison.OrdinalIgnoreCase))
            || string.Equals(m.MonitorKey, saved.MonitorKey, StringComparison.OrdinalIgnoreCase)
            || string.Equals(m.DevicePath, saved.MonitorKey, StringComparison.OrdinalIgnoreCase));

        // The live monitor is found by stable id first, then from the snapshot's monitor record,
        // and last by the saved key. It stays null when none of these match.
        var savedMonitor = !string.IsNullOrWhiteSpace(saved.StableMonitorId)
            ? _monitorMapper.MatchByStableId(saved.StableMonitorId, currentMonitors)
            : null;
        savedMonitor ??= snapshotMonitor is not null
            ? _monitorMapper.Match(snapshotMonitor, currentMonitors)
            : _monitorMapper.MatchByKey(saved.MonitorKey, currentMonitors);

        var geometrySaved = saved;
        // For a maximized window with a valid normal rectangle, the geometry is taken from that
        // rectangle. Restoring the window from maximized then returns it to its saved normal size.
        if (saved.IsMaximized && saved.NormalLeft is not null && saved.NormalTop is not null
            && saved.NormalWidth is > 0 && saved.NormalHeight is > 0)
        {
            geometrySaved = new WindowSnapshot
            {
                Id = saved.Id,
                SessionSnapshotId = saved.SessionSnapshotId,
                ProjectSpaceId = saved.ProjectSpaceId,
                AdapterId = saved.AdapterId,
                LogicalWindowKey = saved.LogicalWindowKey,
                MonitorKey = saved.MonitorKey,
                StableMonitorId = saved.StableMonitorId,
                LeftPosition = saved.NormalLeft,
                TopPosition = saved.NormalTop,
                Width = saved.NormalWidth,
                Height = saved.NormalHeight,
                RelativeLeft = saved.RelativeLeft,
                RelativeTop = saved.RelativeTop,
                RelativeWidth = saved.RelativeWidth,
                RelativeHeight = saved.RelativeHeight,
                ShowCommand = saved.ShowCommand,
                IsMaximized = saved.IsMaximized,
                IsMinimized = saved.IsMinimized,
                IsGlobal = saved.IsGlobal
            };
        }

        int x;
        int y;
        int width;
        int height;
        if (savedMonitor is not null)
        {
            (x, y, width, height) = GeometryClamper.ComputePlacement(geometrySaved, snapshotMonitor, savedMonitor);
        }
        else
        {
            // With no live monitor the raw saved position is used, defaulting to 0,0 and 800x600,
            // with sizes raised to the clamper's minimums.
            x = geometrySaved.LeftPosition ?? 0;
            y = geometrySaved.TopPosition ?? 0;
            width = Math.Max(GeometryClamper.MinWidth, geometrySaved.Width ?? 800);
            height = Math.Max(GeometryClamper.MinHeight, geometrySaved.Height ?? 600);
            LogBootstrap.Restore.Debug("Monitor ausente para {Key}; usando fallback de coordenadas.", saved.LogicalWindowKey);
        }

        // Maximized takes precedence over minimized. Otherwise the saved show command is used, or
        // 1 (the Win32 normal show command) when none was saved.
        var showCommand = saved.IsMaximized
            ? NativeMethods.SW_SHOWMAXIMIZED
            : saved.IsMinimized ? NativeMethods.SW_SHOWMINIMIZED : saved.ShowCommand ?? 1;
        // The rectangle holds right and bottom edges. Example: x 100 with width 800 gives a right
        // edge of 900.
        var placement = new WindowPlacementInfo(showCommand, 0, x, y, x + width, y + height, 0, 0, 0, 0);
        _windows.SetPlacement(hwnd, placement);
        await Task.Delay(250, cancellationToken).ConfigureAwait(true);
        // The same placement is applied a second time after 250 ms, so the window ends in the
        // saved state even if it changed its own placement in between.
        _windows.SetPlacement(hwnd, placement);
    }

    /// <summary>Launch targets before content viewers.</summary>
    private static int AdapterRestoreOrder(IApplicationAdapter adapter) =>
        adapter.AdapterId.ToLowerInvariant() switch
        {
            "explorer" or "fileexplorer" => 0,
            "cursor" => 1,
            "word" => 2,
            "chromium" or "chrome" or "edge" => 3,
            "generic" => 4,
            _ => 5
        };

    /// <summary>
    /// ProjectName comes from the last run's space names and is empty when the space is unknown.
    /// MatchedHwnd is set only when a handle is passed in.
    /// </summary>
    private WindowRestoreResult Result(WindowSnapshot saved, RestoreWindowState state, WindowMatch match, string? message, nint? hwnd = null) =>
        new()
        {
            WindowSnapshotId = saved.Id,
            LogicalWindowKey = saved.LogicalWindowKey,
            AdapterId = saved.AdapterId,
            ProjectName = _spaceNames.GetValueOrDefault(saved.ProjectSpaceId) ?? string.Empty,
            ProgramName = saved.ProcessName ?? string.Empty,
            Status = state,
            MatchScore = match.Score,
            MatchedHwnd = hwnd,
            Message = message
        };
}
