using ProjectDesk.Application.Capture;
using ProjectDesk.Application.Lifecycle;
using ProjectDesk.Application.Services;
using ProjectDesk.Application.Topology;
using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Enums;
using ProjectDesk.Domain.Matching;
using ProjectDesk.Domain.Results;
using ProjectDesk.Infrastructure.Logging;
using ProjectDesk.Infrastructure.Sqlite;
using ProjectDesk.Infrastructure.VirtualDesktop.Abstractions;

namespace ProjectDesk.Application.Restore;

/// <summary>
/// Continuous layout: holds the active layout intent and, on each pass, matches its entries to the
/// live windows, moves a confidently matched window to its desktop and place, and records each
/// entry's state. Entries still waiting for their window are the Pending tab's rows.
/// </summary>
/// <remarks>
/// Background passes only look at windows that appeared after the layout was loaded; "apply now"
/// and the start-up reconciliation also look at windows that were already open.
/// </remarks>
public sealed class LayoutEnforcer : IDisposable
{
    private static readonly TimeSpan PassInterval = TimeSpan.FromSeconds(5);

    /// <summary>A held window missing this long is confirmed closed and its handle released.</summary>
    private static readonly TimeSpan ClosedAfter = TimeSpan.FromMinutes(2);

    private readonly LayoutIntentRepository _layouts;
    private readonly ISnapshotRepository _snapshots;
    private readonly ProjectSpaceRepository _spaces;
    private readonly IWindowService _windows;
    private readonly IVirtualDesktopService _desktops;
    private readonly IDesktopReconciler _reconciler;
    private readonly WindowMatcher _matcher;
    private readonly RestoreCoordinator _restore;
    private readonly PlacementMemoryRepository? _placementMemory;
    private readonly ISessionLifecycle? _sessionLifecycle;
    private readonly PlacementGeometryResolver? _geometryResolver;
    private readonly SelfMoveGuard? _selfMoveGuard;
    // Every read or change of the layout below runs under this gate, one at a time.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Timer _timer;
    private readonly HashSet<nint> _claimed = [];
    private readonly Dictionary<Guid, DateTimeOffset> _missingSince = [];
    private HashSet<nint> _preexisting = [];
    private Dictionary<Guid, WindowSnapshot> _windowsById = [];
    private SessionSnapshot _session = new();
    private LayoutIntent? _intent;
    private bool _loaded;
    private bool _disposed;

    public LayoutEnforcer(
        LayoutIntentRepository layouts,
        ISnapshotRepository snapshots,
        ProjectSpaceRepository spaces,
        IWindowService windows,
        IVirtualDesktopService desktops,
        IDesktopReconciler reconciler,
        WindowMatcher matcher,
        RestoreCoordinator restore,
        PlacementMemoryRepository? placementMemory = null,
        ISessionLifecycle? sessionLifecycle = null,
        PlacementGeometryResolver? geometryResolver = null,
        SelfMoveGuard? selfMoveGuard = null)
    {
        _layouts = layouts;
        _snapshots = snapshots;
        _spaces = spaces;
        _windows = windows;
        _desktops = desktops;
        _reconciler = reconciler;
        _matcher = matcher;
        _restore = restore;
        _placementMemory = placementMemory;
        _sessionLifecycle = sessionLifecycle;
        _geometryResolver = geometryResolver;
        _selfMoveGuard = selfMoveGuard;
        _timer = new Timer(_ => OnTimer(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    /// <summary>Raised, possibly off the UI thread, after the layout or an entry's state changed.</summary>
    public event Action? Changed;

    public bool IsRunning { get; private set; }

    public void Start()
    {
        if (_disposed)
            return;
        IsRunning = true;
        _timer.Change(PassInterval, PassInterval);
    }

    public void Stop()
    {
        if (_disposed)
            return;
        IsRunning = false;
        _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    public Task ActivateFromRestoreAsync(
        SessionSnapshot snapshot,
        IEnumerable<WindowRestoreResult> results,
        IEnumerable<nint> claimed,
        CancellationToken cancellationToken = default)
    {
        var byWindow = results.GroupBy(r => r.WindowSnapshotId).ToDictionary(g => g.Key, g => g.Last());
        // Placed windows are held, a window restore could not move is held as a failed placement
        // and every other window, skipped ones included, waits for its window to appear. Entries of
        // the active layout that this restore does not cover (other desktops) stay as they are.
        return ActivateAsync(snapshot, LayoutIntentSource.Restore, (window, _) =>
            byWindow.GetValueOrDefault(window.Id) is not { } r ? (LayoutEntryState.Pending, null)
            : r.Status switch
            {
                RestoreWindowState.Succeeded or RestoreWindowState.MatchedExisting or RestoreWindowState.Moved
                    => (LayoutEntryState.Fulfilled, r.MatchedHwnd),
                RestoreWindowState.Partial when r.MatchedHwnd is not null => (LayoutEntryState.PlacementFailed, r.MatchedHwnd),
                _ => (LayoutEntryState.Pending, null),
            }, ActiveEntries(), claimed, cancellationToken);
    }

    public Task ActivateFromInitialLearnAsync(SessionSnapshot snapshot, CancellationToken cancellationToken = default)
        => ActivateAsync(snapshot, LayoutIntentSource.InitialLearn, HeldIfLive, [], [], cancellationToken);

    /// <summary>
    /// The captured windows form the new layout; pending entries of the previous one are carried
    /// with their state, and fulfilled ones whose window is gone come back as Pending.
    /// </summary>
    public Task ActivateFromAutoAdoptAsync(
        SessionSnapshot snapshot,
        IReadOnlyList<LayoutIntentEntry> carryPending,
        CancellationToken cancellationToken = default,
        IReadOnlyList<LayoutIntentEntry>? missingFulfilled = null)
        => ActivateAsync(snapshot, LayoutIntentSource.AutoAdopt, HeldIfLive,
            carryPending.Select(e => (e, e.State))
                .Concat((missingFulfilled ?? []).Select(e => (e, LayoutEntryState.Pending))),
            [], cancellationToken);

    public Task ActivateFromConfirmedSessionAsync(SessionSnapshot snapshot, CancellationToken cancellationToken = default)
        => ActivateAsync(snapshot, LayoutIntentSource.ConfirmedSession, HeldIfLive, [], [], cancellationToken);

    /// <summary>
    /// Reads the active layout again; windows open now count as already there. With
    /// startupReconciliation a pass then places them too.
    /// </summary>
    public Task ReloadActiveAsync(CancellationToken cancellationToken = default, bool startupReconciliation = false)
    {
        // The locked step below loads the layout first when it is not loaded.
        _loaded = false;
        return RunAsync(async () =>
        {
            if (startupReconciliation)
                await PassAsync(allowPreexisting: true, explicitApply: false, cancellationToken).ConfigureAwait(false);
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// A pass on demand: windows already open are matched too, at the lower Probable confidence,
    /// and failed placements are tried again.
    /// </summary>
    public Task ApplyNowAsync(CancellationToken cancellationToken = default)
        => RunAsync(() => PassAsync(allowPreexisting: true, explicitApply: true, cancellationToken), cancellationToken);

    public async Task<int> GetPendingCountAsync(CancellationToken cancellationToken = default)
    {
        var count = 0;
        await RunAsync(() =>
        {
            count = Pending().Count();
            return Task.FromResult(false);
        }, cancellationToken).ConfigureAwait(false);
        return count;
    }

    public async Task<IReadOnlyList<LayoutPendingRow>> GetPendingRowsAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<LayoutPendingRow> rows = [];
        await RunAsync(async () =>
        {
            var names = (await _spaces.ListAsync(includeDeleted: true, cancellationToken).ConfigureAwait(false))
                .ToDictionary(s => s.Id, s => s.Name);
            rows = Pending().Select(e => new LayoutPendingRow(
                    e.Id, e.WindowSnapshotId, names.GetValueOrDefault(e.ProjectSpaceId) ?? string.Empty, e.AdapterId,
                    e.LogicalWindowKey, _windowsById.GetValueOrDefault(e.WindowSnapshotId)?.WindowTitle, e.State, e.ArmedAt,
                    e.Note ?? LayoutEnforcerRules.NoteFor(LayoutAuditOutcome.Missing)))
                .ToList();
            return false;
        }, cancellationToken).ConfigureAwait(false);
        return rows;
    }

    /// <summary>Dismisses every pending entry of the active layout (the Pending tab's dismiss-all).</summary>
    public Task DismissAllPendingAsync(CancellationToken cancellationToken = default) => RunAsync(async () =>
    {
        var pending = Pending().ToList();
        foreach (var entry in pending)
        {
            entry.State = LayoutEntryState.Dismissed;
            entry.ResolvedAt = DateTimeOffset.UtcNow;
        }

        await _layouts.UpdateEntriesAsync(pending, cancellationToken).ConfigureAwait(false);
        return pending.Count > 0;
    }, cancellationToken);

    /// <summary>Known topology: held windows with a variant learned for it are placed by that variant.</summary>
    public Task ApplyTopologyVariantsAsync(CancellationToken cancellationToken = default)
        => ReplaceHeldAsync(variantsOnly: true, cancellationToken);

    /// <summary>
    /// Unknown topology: held windows get their saved placement fitted to the current monitors,
    /// without desktop moves.
    /// </summary>
    public Task ApplyConservativeTopologyFallbackAsync(CancellationToken cancellationToken = default)
        => ReplaceHeldAsync(variantsOnly: false, cancellationToken);

    public void Dispose()
    {
        _disposed = true;
        IsRunning = false;
        _timer.Dispose();
    }

    /// <summary>
    /// Entries waiting for their window: not fulfilled, present or dismissed, and still members of
    /// the session (neither confirmed closed nor failed to launch).
    /// </summary>
    private IEnumerable<LayoutIntentEntry> Pending() => (_intent?.Entries ?? []).Where(e =>
        e.State is not (LayoutEntryState.Fulfilled or LayoutEntryState.Present or LayoutEntryState.Dismissed)
        && WindowPresenceDecision.IsActiveSessionMember(e.State));

    /// <summary>The held layout's entries with their state, read when enumerated (under the gate).</summary>
    private IEnumerable<(LayoutIntentEntry, LayoutEntryState)> ActiveEntries()
    {
        foreach (var entry in _intent?.Entries ?? [])
            yield return (entry, entry.State);
    }

    /// <summary>A captured window still open is held as fulfilled; any other waits as Pending.</summary>
    private static (LayoutEntryState, long?) HeldIfLive(WindowSnapshot window, ISet<nint> live) =>
        window.SourceHwnd is { } hwnd && live.Contains(hwnd) ? (LayoutEntryState.Fulfilled, hwnd) : (LayoutEntryState.Pending, null);

    private async void OnTimer()
    {
        try
        {
            await RunAsync(() => PassAsync(allowPreexisting: false, explicitApply: false, CancellationToken.None),
                CancellationToken.None, skipIfBusy: true).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogBootstrap.Restore.Warning(ex, "Layout enforcer pass failed.");
        }
    }

    /// <summary>
    /// Runs one step under the gate, loading the active layout first when needed, and raises
    /// Changed when the step reports a change. A busy gate skips the step when skipIfBusy is set.
    /// </summary>
    private async Task RunAsync(Func<Task<bool>> step, CancellationToken cancellationToken, bool skipIfBusy = false)
    {
        if (!await _gate.WaitAsync(skipIfBusy ? 0 : Timeout.Infinite, cancellationToken).ConfigureAwait(false))
            return;
        bool changed;
        try
        {
            if (!_loaded)
                await LoadAsync(await _layouts.GetActiveAsync(cancellationToken).ConfigureAwait(false), null, cancellationToken).ConfigureAwait(false);
            changed = await step().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }

        if (changed)
            Changed?.Invoke();
    }

    private Task ActivateAsync(
        SessionSnapshot snapshot,
        LayoutIntentSource source,
        Func<WindowSnapshot, ISet<nint>, (LayoutEntryState State, long? Hwnd)> stateOf,
        IEnumerable<(LayoutIntentEntry Entry, LayoutEntryState State)> carried,
        IEnumerable<nint> claimed,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return RunAsync(async () =>
        {
            var now = DateTimeOffset.UtcNow;
            var live = _windows.EnumerateManageableWindows().Select(w => w.Hwnd).ToHashSet();
            var intent = new LayoutIntent { Id = Guid.NewGuid(), SnapshotId = snapshot.Id, CreatedAt = now, Source = source, IsActive = true };
            foreach (var window in snapshot.WindowSnapshots)
            {
                var (state, hwnd) = stateOf(window, live);
                intent.Entries.Add(NewEntry(intent.Id, window.Id, window.ProjectSpaceId, window.LogicalWindowKey, window.AdapterId, state, now, hwnd));
            }

            // A carried entry whose window is part of the new layout is already covered by it; one
            // carried in its own state keeps the window it holds.
            var keys = snapshot.WindowSnapshots.Select(w => w.LogicalWindowKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var (entry, state) in carried.Where(c => !keys.Contains(c.Entry.LogicalWindowKey)))
            {
                intent.Entries.Add(NewEntry(intent.Id, entry.WindowSnapshotId, entry.ProjectSpaceId, entry.LogicalWindowKey,
                    entry.AdapterId, state, entry.ArmedAt, state == entry.State ? entry.MatchedHwnd : null, entry.Note));
            }

            await _layouts.ActivateAsync(intent, cancellationToken).ConfigureAwait(false);
            await LoadAsync(intent, snapshot, cancellationToken).ConfigureAwait(false);
            _claimed.UnionWith(claimed);
            LogBootstrap.Restore.Information(
                "Layout activated from {Source} snapshot {SnapshotId} ({Entries} entries).", source, snapshot.Id, intent.Entries.Count);
            return true;
        }, cancellationToken);
    }

    private static LayoutIntentEntry NewEntry(
        Guid intentId, Guid windowId, Guid spaceId, string key, string adapterId, LayoutEntryState state,
        DateTimeOffset armedAt, long? hwnd, string? note = null) => new()
    {
        Id = Guid.NewGuid(),
        LayoutIntentId = intentId,
        WindowSnapshotId = windowId,
        ProjectSpaceId = spaceId,
        State = state,
        ArmedAt = armedAt,
        ResolvedAt = state is LayoutEntryState.Fulfilled or LayoutEntryState.Dismissed ? DateTimeOffset.UtcNow : null,
        MatchedHwnd = hwnd,
        Note = note,
        LogicalWindowKey = key,
        AdapterId = adapterId,
    };

    /// <summary>
    /// Makes the intent the held layout: its windows (the baseline's, and older snapshots' for
    /// carried entries), the composed session, the handles its entries hold, and the windows open
    /// now as already there.
    /// </summary>
    private async Task LoadAsync(LayoutIntent? intent, SessionSnapshot? baseline, CancellationToken cancellationToken)
    {
        var windows = new Dictionary<Guid, WindowSnapshot>();
        if (intent is not null)
        {
            baseline ??= await _snapshots.GetByIdAsync(intent.SnapshotId, cancellationToken).ConfigureAwait(false);
            foreach (var window in baseline?.WindowSnapshots ?? [])
                windows[window.Id] = window;
            foreach (var entry in intent.Entries.Where(e => !windows.ContainsKey(e.WindowSnapshotId)))
            {
                if (await _snapshots.GetWindowByIdAsync(entry.WindowSnapshotId, cancellationToken).ConfigureAwait(false) is { } window)
                    windows[window.Id] = window;
            }
        }

        _intent = intent;
        _windowsById = windows;
        _session = DesiredLayoutSnapshot.Compose(baseline ?? new SessionSnapshot(), intent?.Entries ?? [], windows);
        _preexisting = _windows.EnumerateManageableWindows().Select(w => w.Hwnd).ToHashSet();
        _claimed.Clear();
        _missingSince.Clear();
        foreach (var entry in intent?.Entries ?? [])
        {
            if (entry.MatchedHwnd is { } hwnd)
                _claimed.Add((nint)hwnd);
        }
        _loaded = true;
    }

    /// <summary>
    /// Project-space-to-desktop map (read only, never creating desktops) and live desktops; both
    /// empty in virtual-desktop safe mode.
    /// </summary>
    private async Task<(IReadOnlyDictionary<Guid, Guid> Map, IReadOnlyDictionary<Guid, VirtualDesktopInfo> Live, bool SafeMode)> DesktopsAsync(
        CancellationToken cancellationToken)
    {
        if (_restore.GetVirtualDesktopHealth().SafeMode)
            return (new Dictionary<Guid, Guid>(), new Dictionary<Guid, VirtualDesktopInfo>(), true);
        var spaceIds = _windowsById.Values.Where(w => !w.IsGlobal).Select(w => w.ProjectSpaceId).ToHashSet();
        var preview = await _reconciler.PreviewAsync(cancellationToken, spaceIds).ConfigureAwait(false);
        var live = (await _desktops.GetDesktopsAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(d => d.Id);
        return (preview.ExistingProjectToDesktop, live, false);
    }

    private async Task<bool> PassAsync(bool allowPreexisting, bool explicitApply, CancellationToken cancellationToken)
    {
        if (_intent is null || _sessionLifecycle?.IsFrozen == true)
            return false;

        _selfMoveGuard?.ClearExpired();
        _matcher.ClearDesktopCache();
        var now = DateTimeOffset.UtcNow;
        var live = _windows.EnumerateManageableWindows();
        var liveHwnds = live.Select(w => w.Hwnd).ToHashSet();
        var (map, desktops, safeMode) = await DesktopsAsync(cancellationToken).ConfigureAwait(false);
        var changed = new List<LayoutIntentEntry>();
        var outcomes = new List<LayoutAuditOutcome>();
        var placed = 0;
        foreach (var entry in _intent.Entries)
        {
            var before = (entry.State, entry.MatchedHwnd, entry.Note);
            // "Apply now" releases a window whose placement failed so it is matched and placed again.
            var retry = explicitApply && WindowPresenceDecision.IsPlacementFailure(entry.State);
            if (retry && entry.MatchedHwnd is { } failed)
            {
                _claimed.Remove((nint)failed);
                entry.MatchedHwnd = null;
            }
            else if (entry.MatchedHwnd is { } held)
            {
                TrackPresence(entry, liveHwnds.Contains((nint)held), now);
            }

            if ((retry || LayoutEnforcerRules.IsPlaceable(entry.State))
                && _windowsById.TryGetValue(entry.WindowSnapshotId, out var saved))
            {
                var target = RestoreCoordinator.ResolveTargetDesktop(saved, map, desktops);
                var candidates = live.Where(w => LayoutEnforcerRules.ShouldEvaluateHwnd(w.Hwnd, allowPreexisting, _claimed, _preexisting));
                var ranked = await _matcher.RankAsync(saved, candidates, cancellationToken, _claimed, target).ConfigureAwait(false);
                // Several windows of one app too close to tell apart are never guessed between.
                var unique = LayoutEnforcerRules.TryPickUniqueBest(
                    ranked.Select(r => (r, r.Score)).ToArray(), MatchScore.AmbiguousThreshold, out var best);
                var confident = unique && (explicitApply ? MatchScore.IsProbable(best.Score) : MatchScore.IsSecure(best.Score));
                var onTarget = unique && !MatchScore.IsAmbiguous(best.Score)
                    && (saved.IsGlobal || target is null || best.DesktopId == target);
                var outcome = LayoutEnforcerRules.ClassifyAudit(
                    ranked.Any(r => LayoutEnforcerRules.MeetsConfidence(r.Score, MatchScore.AmbiguousThreshold)), confident, onTarget);
                if (confident || outcome == LayoutAuditOutcome.Verified)
                {
                    // A window that reopened replaces the one the entry held before it closed.
                    if (entry.MatchedHwnd is { } closed)
                        _claimed.Remove((nint)closed);
                    _missingSince.Remove(entry.Id);
                    entry.MatchedHwnd = best.Window.Hwnd;
                    _claimed.Add(best.Window.Hwnd);
                }

                var result = confident
                    ? await _restore.PlaceExistingHwndAsync(saved, _session, best.Window.Hwnd, map, desktops,
                        new HashSet<nint>(), cancellationToken, safeMode).ConfigureAwait(false)
                    : null;
                if (result is not null && result.Status != RestoreWindowState.Succeeded)
                {
                    entry.State = LayoutEntryState.PlacementFailed;
                    entry.Note = result.Message ?? LayoutEnforcerRules.NoteFor(LayoutAuditOutcome.Misplaced);
                    outcomes.Add(LayoutAuditOutcome.Misplaced);
                }
                else
                {
                    if (result is not null)
                    {
                        outcome = LayoutAuditOutcome.Verified;
                        placed++;
                        if (_placementMemory is not null)
                            await _placementMemory.UpsertFromWindowAsync(saved, cancellationToken).ConfigureAwait(false);
                    }

                    entry.State = LayoutEnforcerRules.StateFor(outcome, entry.State);
                    entry.Note = LayoutEnforcerRules.NoteFor(outcome, live.Any(w => WindowMatcher.IsSameApplication(saved, w)));
                    entry.ResolvedAt = outcome == LayoutAuditOutcome.Verified ? now : entry.ResolvedAt;
                    outcomes.Add(outcome);
                }
            }

            if (before != (entry.State, entry.MatchedHwnd, entry.Note))
                changed.Add(entry);
        }

        if (changed.Count == 0)
            return false;

        await _layouts.UpdateEntriesAsync(changed, cancellationToken).ConfigureAwait(false);
        var report = new LayoutAuditReport(
            outcomes.Count(o => o == LayoutAuditOutcome.Verified), outcomes.Count(o => o == LayoutAuditOutcome.Missing),
            outcomes.Count(o => o == LayoutAuditOutcome.Misplaced), outcomes.Count(o => o == LayoutAuditOutcome.Unresolved),
            _intent.Entries.Count - outcomes.Count, changed.Count) { Placed = placed };
        LogBootstrap.Restore.Information("Layout pass: {Report}", report);
        return true;
    }

    /// <summary>
    /// Presence of a window an entry holds: back (or still there) or missing; missing long enough,
    /// it is confirmed closed and its handle released.
    /// </summary>
    private void TrackPresence(LayoutIntentEntry entry, bool present, DateTimeOffset now)
    {
        if (present)
        {
            entry.State = WindowPresenceDecision.OnReappear(entry.State);
            _missingSince.Remove(entry.Id);
            return;
        }

        entry.State = WindowPresenceDecision.OnMissing(entry.State);
        _missingSince.TryAdd(entry.Id, now);
        if (!WindowPresenceDecision.ShouldConfirmClosed(entry.State, now, _missingSince[entry.Id], ClosedAfter))
            return;

        entry.State = WindowPresenceDecision.ConfirmClosed();
        _claimed.Remove((nint)entry.MatchedHwnd!.Value);
        entry.MatchedHwnd = null;
        _missingSince.Remove(entry.Id);
    }

    /// <summary>
    /// Re-places the live windows of fulfilled entries after a monitor change: with variantsOnly,
    /// only those with a variant learned for the current topology, fully; otherwise all of them,
    /// placement only.
    /// </summary>
    private Task ReplaceHeldAsync(bool variantsOnly, CancellationToken cancellationToken) => RunAsync(async () =>
    {
        if (_intent is null || _sessionLifecycle?.IsFrozen == true)
            return false;

        var live = _windows.EnumerateManageableWindows().Select(w => w.Hwnd).ToHashSet();
        var (map, desktops, safeMode) = await DesktopsAsync(cancellationToken).ConfigureAwait(false);
        foreach (var entry in _intent.Entries.Where(e => e.State == LayoutEntryState.Fulfilled))
        {
            if (entry.MatchedHwnd is not { } held || !live.Contains((nint)held)
                || !_windowsById.TryGetValue(entry.WindowSnapshotId, out var saved))
                continue;
            // The resolver hands back the saved window itself when no variant applies.
            if (variantsOnly && _geometryResolver is not null
                && ReferenceEquals(await _geometryResolver.ResolveAsync(saved, cancellationToken).ConfigureAwait(false), saved))
                continue;

            await _restore.PlaceExistingHwndAsync(saved, _session, (nint)held, map, desktops, new HashSet<nint>(),
                cancellationToken, safeMode || !variantsOnly).ConfigureAwait(false);
        }

        return false;
    }, cancellationToken);
}
