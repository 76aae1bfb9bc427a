using ProjectDesk.Application.Restore;
using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Enums;
using ProjectDesk.Infrastructure.Logging;
using ProjectDesk.Infrastructure.Sqlite;

namespace ProjectDesk.Application.Capture;

/// <summary>
/// Stability-gated auto-adoption of the learned, desired end-state. Hooks, timers and session notification
/// all call <see cref="TryAdoptAsync"/>; it fires only once the desktop has been input-idle long enough.
/// Failures never crash the capture loop.
/// </summary>
public sealed class LayoutAdoptionPolicy
{
    private readonly CaptureCoordinator _capture;
    private readonly ISnapshotRepository _snapshots;
    private readonly LayoutIntentRepository _layouts;
    private readonly LayoutEnforcer _enforcer;
    private readonly int _stabilitySeconds;
    private readonly double _stalePendingHours;
    private readonly bool _autoLearnInitial;
    private readonly object _sync = new();
    private DateTimeOffset _lastActivityUtc = DateTimeOffset.UtcNow;
    private DateTimeOffset _lastAdoptAttemptUtc = DateTimeOffset.MinValue;
    private int _adopting;

    public LayoutAdoptionPolicy(
        CaptureCoordinator capture,
        ISnapshotRepository snapshots,
        LayoutIntentRepository layouts,
        LayoutEnforcer enforcer,
        int stabilitySeconds = 180,
        double stalePendingHours = 2.0,
        bool autoLearnInitial = true)
    {
        _capture = capture;
        _snapshots = snapshots;
        _layouts = layouts;
        _enforcer = enforcer;
        // Floor of 3 seconds here, above the 1-second floor IsStable applies itself.
        _stabilitySeconds = Math.Max(3, stabilitySeconds);
        _stalePendingHours = Math.Max(0.25, stalePendingHours);
        _autoLearnInitial = autoLearnInitial;
    }

    /// <summary>Records that the desktop composition just changed; adoption waits for stability after this.</summary>
    public void NotifyActivity()
    {
        lock (_sync)
            _lastActivityUtc = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Entry point shared by hooks, timers and session notification. observedSnapshot is one the
    /// caller already captured and persisted; with stateChanged false the latest persisted snapshot
    /// is examined instead.
    /// </summary>
    public async Task TryAdoptAsync(
        CancellationToken cancellationToken = default,
        SessionSnapshot? observedSnapshot = null,
        bool stateChanged = true)
    {
        // Reentrancy gate: a call that arrives while another adoption is running returns at once
        // instead of queuing, so at most one adoption runs at a time.
        if (Interlocked.Exchange(ref _adopting, 1) == 1)
            return;

        try
        {
            DateTimeOffset lastActivity;
            lock (_sync)
                lastActivity = _lastActivityUtc;

            var now = DateTimeOffset.UtcNow;
            if (!LayoutAdoptionDecision.IsStable(now, lastActivity, _stabilitySeconds))
                return;

            // Avoid hammering adoption every hook during a continuous animation phase.
            if (now - _lastAdoptAttemptUtc < TimeSpan.FromSeconds(30))
                return;

            // Stamped before any await, so a failed or early-returning attempt still waits 30
            // seconds before the next try.
            _lastAdoptAttemptUtc = now;

            var active = await _layouts.GetActiveAsync(cancellationToken).ConfigureAwait(false);

            // When the capture pipeline already persisted this exact snapshot
            // (WindowMonitorService.CaptureSafeAsync → CaptureCoordinator.CaptureOnceAsync), handing it in removes one
            // back-to-back re-enumeration. Null keeps the legacy standalone capture.
            // When the host did not classify a real change, the latest persisted snapshot is
            // examined instead, so a layout already linked to it is not adopted again on every stable tick.
            var snapshot = observedSnapshot;
            if (snapshot is null)
                snapshot = await _capture.CaptureOnceAsync(true, cancellationToken).ConfigureAwait(false);
            else if (!stateChanged)
            {
                // The stored copy keeps no window handles: the observed ones are put back by logical
                // key, in capture order, so the windows open now are held by the layout.
                var handles = snapshot.WindowSnapshots.GroupBy(w => w.LogicalWindowKey, StringComparer.Ordinal)
                    .ToDictionary(g => g.Key, g => new Queue<nint?>(g.Select(w => w.SourceHwnd)), StringComparer.Ordinal);
                snapshot = await _snapshots.GetLatestAsync(cancellationToken).ConfigureAwait(false);
                foreach (var window in snapshot?.WindowSnapshots ?? [])
                {
                    if (handles.TryGetValue(window.LogicalWindowKey, out var observed) && observed.Count > 0)
                        window.SourceHwnd = observed.Dequeue();
                }
            }

            // Comparing ids stops a layout already bound to this snapshot from being re-adopted on
            // every stable tick.
            if (snapshot is null || active?.SnapshotId == snapshot.Id)
                return; // Nothing observed, or already bound to the latest observed snapshot; nothing to adopt.

            if (snapshot.CaptureQuality == CaptureQuality.Partial)
                return; // Never adopt a degraded capture as the new desired composition.

            if (active is null)
            {
                // Opt-in: learn the FIRST layout from a stable, healthy capture instead of requiring a manual
                // "learn-initial" after every fresh install. An empty or degraded initial composition is
                // never adopted (CanCreateInitialLayout + the Degraded guard above).
                if (!_autoLearnInitial
                    || !LayoutAdoptionDecision.CanCreateInitialLayout(
                        hasActiveLayout: false, snapshot.WindowSnapshots.Count))
                {
                    return;
                }
                // The snapshot is saved with the StableLayout role before activation, so the
                // layout can reference a persisted row.
                var initial = snapshot;
                initial.CaptureRole = CaptureRole.StableLayout;
                await _snapshots.SaveCurrentStateAsync(initial, cancellationToken).ConfigureAwait(false);
                // Creating the first automatic active layout never promotes it as a rollback point:
                // an empty bootstrap baseline (e.g. an elevated test start that saw zero app windows)
                // must not hide the operator's last REAL healthy state. A healthy capture is kept as a
                // last-resort checkpoint only while no healthy state exists yet.
                if (initial.CaptureQuality != CaptureQuality.Partial
                    && await _snapshots.GetLatestHealthyAsync(cancellationToken).ConfigureAwait(false) is null)
                {
                    // Marked healthy only when no healthy state exists yet, so a later bootstrap
                    // never replaces an operator's real healthy checkpoint.
                    await _snapshots.MarkHealthyAsync(initial.Id, cancellationToken).ConfigureAwait(false);
                }
                await _enforcer.ActivateFromInitialLearnAsync(initial, cancellationToken).ConfigureAwait(false);
                LogBootstrap.Capture.Information(
                    "Initial layout learned from snapshot {SnapshotId} ({Windows} windows).",
                    initial.Id, initial.WindowSnapshots.Count);
                // Anchor this window's quiet period to NOW. Every window we just pushed still emits real hook
                // traffic for ~40s (the enforcer's own echo window), so letting the last user-input time stand
                // would arm adoption on the very next pass against windows we moved ourselves. NotifyFocus is
                // user-only and never refreshes this, so without this anchor a developer restarting the
                // application found its freshly-restored windows scraped as a manual change.
                lock (_sync)
                    _lastActivityUtc = DateTimeOffset.UtcNow;
                return;
            }

            // A just-cancelled pending is a STRONGER rejection of that state than its mere existence.
            // An armed entry carries none of this state's windows, so after a Cancel the capture the
            // operating hook observed still looks identical to the armed composition and adoption
            // would un-cancel it. Workspace ACTIVATION is a deliberate positive opt-in and must still
            // supersede. The stale threshold is retained for diagnostics only and no longer
            // blocks adoption.
            if (!LayoutAdoptionDecision.TryGetCarryPending(now, active.Entries, _stalePendingHours,
                    out var carryPending, out var blocked) || blocked)
            {
                return;
            }

            // Captured before any save or lock (single logical-key predicate).
            var snapshotLogicalKeys = snapshot.WindowSnapshots
                .Select(w => w.LogicalWindowKey)
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Deactivation-apply safety: fulfilled/armed entries whose target is no
            // longer live flip back to Pending instead of
            // being dropped, so an area the user deliberately deactivated can be found again and
            // reactivated by typing its window name. Computed BEFORE the baseline swap.
            var missingFulfilled = LayoutAdoptionDecision.MissingFulfilledToPending(
                active.Entries, snapshotLogicalKeys);

            snapshot.CaptureRole = CaptureRole.StableLayout;
            // Persist before activation; if this save throws, the catch logs it and the active
            // layout stays as it was.
            await _snapshots.SaveCurrentStateAsync(snapshot, cancellationToken).ConfigureAwait(false);
            // Carry pending windows onto the new baseline via ActivateFromAutoAdoptAsync —
            // NEVER the operator path (StartArming would stamp/supersede the just-cancelled hash).
            await _enforcer.ActivateFromAutoAdoptAsync(
                    snapshot,
                    carryPending,
                    cancellationToken,
                    missingFulfilled)
                .ConfigureAwait(false);
            LogBootstrap.Capture.Information(
                "Auto-adopted stable desired layout from snapshot {SnapshotId} (pending carried={Carried}, missing→pending={Missing}; protected checkpoint unchanged).",
                snapshot.Id,
                carryPending.Count,
                missingFulfilled.Count);

            // Anchor during quiet period post-promotion too: every pushed window re-emits
            // hook traffic for ~40s; without an anchor the original manual last-activity stays stale
            // and a secondary promotion can be treated as manual idle before automation quiets.
            lock (_sync)
                _lastActivityUtc = DateTimeOffset.UtcNow;
        }
        catch (Exception ex)
        {
            // Swallowed on purpose: the capture loop must keep running after any adoption failure,
            // including cancellation.
            LogBootstrap.Capture.Warning(ex, "Layout auto-adoption failed.");
        }
        finally
        {
            // Released in finally so an exception or early return never leaves adoption
            // permanently locked out.
            Interlocked.Exchange(ref _adopting, 0);
        }
    }
}
