/*
 * Watches window events and a periodic timer and turns them into background captures that feed
 * placement learning, layout adoption and history pruning. Location-change events trigger a
 * capture after a debounce, and other events trigger one at once; every event also restarts a
 * one-shot stable-placement timer whose capture is flagged to learn placements. CaptureSafeAsync
 * runs one capture at a time and compares its state hash with the previous one; only a changed
 * hash advances the snapshot id and the prune counter. A destroy event takes the last observed
 * snapshot for that HWND and learns it as a closed window. Pause and Resume own the hook and
 * timers under _sync, and the service starts paused.
 */
using ProjectDesk.Application.Capture;
using ProjectDesk.Application.Topology;
using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Enums;
using ProjectDesk.Infrastructure.Logging;
using ProjectDesk.Infrastructure.Sqlite;
using ProjectDesk.Win32;

namespace ProjectDesk.Application.Capture;

/// <summary>
/// Background monitor that observes desktop changes and refreshes the compare state.
/// </summary>
public sealed class WindowMonitorService : IDisposable
{
    private const uint EventObjectDestroy = NativeMethods.EVENT_OBJECT_DESTROY;
    private const uint EventObjectLocationChange = NativeMethods.EVENT_OBJECT_LOCATIONCHANGE;

    /// <summary>How often to reconcile.</summary>
    public TimeSpan ReconcileInterval { get; }

    private readonly CaptureCoordinator _capture;
    private readonly ISnapshotRepository _snapshots;
    private readonly SnapshotHistoryPolicy? _history;
    private readonly PlacementMemoryRepository? _placementMemory;
    private readonly PlacementLearningService? _placementLearning;
    private readonly int _debounceMs;
    /// <summary>
    /// Fires QueueCapture every ReconcileInterval while running, so changes that raise no window
    /// event are still caught.
    /// </summary>
    private readonly System.Threading.Timer _reconcileTimer;
    /// <summary>
    /// Guards _paused, _disposed, the hook, the debounce and stable timers, and
    /// _lastObservedWindows, which are touched from event callbacks, timer threads and capture
    /// continuations.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Holds the last window snapshot seen per HWND and is refreshed after every capture; a destroy
    /// event removes the entry and hands it to LearnClosedWindowSafeAsync.
    /// </summary>
    private readonly Dictionary<nint, WindowSnapshot> _lastObservedWindows = [];
    private LayoutAdoptionPolicy? _adoption;
    private ProjectDesk.Application.Lifecycle.ISessionLifecycle? _lifecycle;

    private WinEventHook? _hook;
    /// <summary>
    /// Recreated on each location change, so a burst of moves yields one capture _debounceMs after
    /// the last one; with 500 ms, moves at 0, 200 and 400 ms give a single capture at about 900 ms.
    /// </summary>
    private System.Threading.Timer? _debounceTimer;
    /// <summary>
    /// One-shot timer restarted by every event; it fires only after _stablePlacementInterval with
    /// no events and asks for a capture that learns placements.
    /// </summary>
    private System.Threading.Timer? _stablePlacementTimer;
    private TimeSpan _stablePlacementInterval = TimeSpan.FromSeconds(8);
    /// <summary>
    /// Id of the last snapshot whose hash changed; a later identical capture reloads the persisted
    /// snapshot by this id.
    /// </summary>
    private Guid? _lastSnapshotId;
    /// <summary>
    /// Hash of the last distinct state, passed to CaptureOnceAsync so that an unchanged state can
    /// skip persisting.
    /// </summary>
    private string? _lastStateHash;
    private int _capturesSincePrune;
    /// <summary>
    /// Set to 1 with Interlocked.Exchange while a capture runs, so overlapping triggers return
    /// instead of capturing in parallel.
    /// </summary>
    private int _capturing;
    /// <summary>
    /// Set to 1 when a stable-placement capture is wanted; the capture clears it, and the finally
    /// block re-queues a capture if it was set again meanwhile.
    /// </summary>
    private int _stableCommitRequested;
    // Monitoring is off until Start/Resume is called.
    private bool _paused = true;
    private bool _disposed;

    public WindowMonitorService(
        CaptureCoordinator capture,
        ISnapshotRepository snapshots,
        int debounceMs = 500,
        int reconcileSeconds = 10,
        int healthyMarkSeconds = 60,
        SnapshotHistoryPolicy? history = null,
        PlacementMemoryRepository? placementMemory = null,
        PlacementLearningService? placementLearning = null)
    {
        _capture = capture;
        _snapshots = snapshots;
        _history = history;
        _placementMemory = placementMemory;
        _placementLearning = placementLearning;
        // Values below 1 become 1 ms, so a zero or negative setting still debounces through the
        // timer.
        _debounceMs = Math.Max(1, debounceMs);
        // Created disarmed; Resume arms it and Pause disarms it, so no tick fires before Start.
        _reconcileTimer = new System.Threading.Timer(_ => QueueCapture(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        ReconcileInterval = TimeSpan.FromSeconds(Math.Max(1, reconcileSeconds));
    }

    public bool IsRunning
    {
        get { lock (_sync) { return !_paused && !_disposed; } }
    }

    public void Start() => Resume();

    public void SetAdoptionPolicy(LayoutAdoptionPolicy adoption, int stablePlacementSeconds = 8)
    {
        _adoption = adoption;
        // Values below 3 seconds are raised to 3 (1 gives 3 s), so placements are learned only
        // after at least 3 s without events.
        _stablePlacementInterval = TimeSpan.FromSeconds(Math.Max(3, stablePlacementSeconds));
    }

    public void SetSessionLifecycle(ProjectDesk.Application.Lifecycle.ISessionLifecycle lifecycle)
        => _lifecycle = lifecycle;

    public void SuppressHealthyMarks(TimeSpan duration) { }

    public void Resume()
    {
        ThrowIfDisposed();
        lock (_sync)
        {
            // A Resume while already running returns here, so no second hook or handler is
            // created.
            if (!_paused)
            {
                return;
            }

            _hook = new WinEventHook();
            _hook.WinEventReceived += OnWinEvent;
            _paused = false;
            _reconcileTimer.Change(ReconcileInterval, ReconcileInterval);
        }

        // Takes an immediate capture rather than waiting one ReconcileInterval for the first tick.
        QueueCapture();
    }

    public void Pause()
    {
        lock (_sync)
        {
            if (_paused)
            {
                return;
            }

            _paused = true;
            _reconcileTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            _debounceTimer?.Dispose();
            _debounceTimer = null;
            _stablePlacementTimer?.Dispose();
            _stablePlacementTimer = null;
            // Clearing the flag drops a pending stable commit, so CaptureSafeAsync's finally block
            // does not queue another capture after the pause.
            Interlocked.Exchange(ref _stableCommitRequested, 0);
            if (_hook is not null)
            {
                // Unsubscribing before disposing keeps late events from reaching OnWinEvent.
                _hook.WinEventReceived -= OnWinEvent;
                _hook.Dispose();
                _hook = null;
            }
        }
    }

    public Task StopSessionAsync(CancellationToken cancellationToken = default)
    {
        // Only the token is checked; stopping just pauses monitoring and completes synchronously.
        cancellationToken.ThrowIfCancellationRequested();
        Pause();
        return Task.CompletedTask;
    }

    private void OnWinEvent(uint eventType, nint hwnd)
    {
        // While frozen, events are ignored entirely: no activity notice, no closed-window learning
        // and no timer restart.
        if (_lifecycle?.IsFrozen == true)
        {
            return;
        }

        _adoption?.NotifyActivity();

        if (eventType == EventObjectDestroy && hwnd != 0)
        {
            WindowSnapshot? closed = null;
            lock (_sync)
            {
                // Removing under the lock means a repeated destroy for the same HWND finds
                // nothing, so that window is learned once.
                if (_lastObservedWindows.Remove(hwnd, out var window))
                {
                    closed = window;
                }
            }

            if (closed is not null)
            {
                _ = LearnClosedWindowSafeAsync(closed);
            }
        }

        lock (_sync)
        {
            if (_paused)
            {
                return;
            }

            // Every event, destroy included, restarts this timer, so the stable commit needs a
            // full quiet interval.
            _stablePlacementTimer?.Dispose();
            _stablePlacementTimer = new System.Threading.Timer(_ => QueueCapture(commitStablePlacement: true), null, _stablePlacementInterval, Timeout.InfiniteTimeSpan);
        }

        // Location changes arrive in bursts while a window is dragged, so they are debounced;
        // other events capture at once.
        if (eventType == EventObjectLocationChange)
        {
            lock (_sync)
            {
                if (_paused)
                {
                    return;
                }

                _debounceTimer?.Dispose();
                _debounceTimer = new System.Threading.Timer(_ => QueueCapture(), null, _debounceMs, Timeout.Infinite);
            }
        }
        else
        {
            QueueCapture();
        }
    }

    private void QueueCapture(bool commitStablePlacement = false)
    {
        if (commitStablePlacement)
        {
            // Set before the paused check; if a capture is already running, the flag survives and
            // that capture's finally block queues another one to honour it.
            Interlocked.Exchange(ref _stableCommitRequested, 1);
        }

        lock (_sync)
        {
            if (_paused || _disposed)
            {
                return;
            }
        }

        _ = CaptureSafeAsync();
    }

    private async Task CaptureSafeAsync()
    {
        // A trigger arriving during a capture is dropped unless it set _stableCommitRequested,
        // which the finally block re-checks.
        if (Interlocked.Exchange(ref _capturing, 1) == 1)
        {
            return;
        }

        try
        {
            if (_lifecycle?.IsFrozen == true)
            {
                // A stable commit requested now is dropped, as a pause drops it; left set, the
                // finally below would queue this capture again without end.
                Interlocked.Exchange(ref _stableCommitRequested, 0);
                return;
            }

            var previousHash = _lastStateHash;
            // Read and cleared before capturing, so a request that arrives during this capture
            // sets it again and is picked up by the finally block.
            var commitStablePlacement = Interlocked.Exchange(ref _stableCommitRequested, 0) == 1;
            var snapshot = await _capture.CaptureOnceAsync(
                isAutomatic: true,
                skipPersistIfHashEquals: previousHash).ConfigureAwait(false);
            // Falls back to hashing the snapshot itself when the coordinator reports no hash.
            var hash = _capture.LastComputedHash ?? SessionStateHasher.Compute(snapshot);
            // An identical hash means nothing is new, so the state hash, the snapshot id and the
            // prune counter are left unchanged; the observed HWNDs are refreshed either way, since
            // an app can recreate its window without changing the hash.
            var identical = previousHash is not null && string.Equals(hash, previousHash, StringComparison.Ordinal);

            lock (_sync)
            {
                foreach (var window in snapshot.WindowSnapshots)
                {
                    if (window.SourceHwnd is { } hwnd && hwnd != 0)
                    {
                        _lastObservedWindows[hwnd] = window;
                    }
                }
            }

            if (!identical)
            {
                _lastStateHash = hash;
                _lastSnapshotId = snapshot.Id;
                _capturesSincePrune++;
                // HWNDs are not persisted by default. On an identical fingerprint some HWNDs
                // can still change (an app recreating its window without altering the
                // fingerprint), so the last observed HWNDs are re-attached to the persisted
                // snapshot before learning the matching windows' placements. Nothing is ever
                // saved to disk as an HWND.
            }

            if (commitStablePlacement && _lifecycle?.IsFrozen != true)
            {
                var learningSnapshot = snapshot;
                IReadOnlyDictionary<string, nint>? hwndByKey = null;
                // On an identical hash, learning uses the persisted snapshot loaded by
                // _lastSnapshotId, falling back to the fresh one, plus current HWNDs by logical
                // key; windows sharing a key keep the first HWND.
                if (identical && _lastSnapshotId is { } persistedId)
                {
                    hwndByKey = snapshot.WindowSnapshots
                        .Where(w => w.SourceHwnd is not null && !string.IsNullOrWhiteSpace(w.LogicalWindowKey))
                        .GroupBy(w => w.LogicalWindowKey, StringComparer.Ordinal)
                        .ToDictionary(g => g.Key, g => g.First().SourceHwnd!.Value, StringComparer.Ordinal);
                    learningSnapshot = await _snapshots.GetByIdAsync(persistedId).ConfigureAwait(false) ?? snapshot;
                }
                if (_placementLearning is not null)
                {
                    await _placementLearning.LearnFromSnapshotAsync(learningSnapshot, hwndByKey).ConfigureAwait(false);
                }
                else if (_placementMemory is not null)
                {
                    // Without a learning service, each window's placement is upserted into
                    // placement memory directly.
                    foreach (var window in learningSnapshot.WindowSnapshots)
                    {
                        await _placementMemory.UpsertFromWindowAsync(window).ConfigureAwait(false);
                    }
                }
            }

            if (_adoption is not null && _lifecycle?.IsFrozen != true)
            {
                // Runs after every capture; stateChanged tells adoption whether the hash moved.
                await _adoption.TryAdoptAsync(observedSnapshot: snapshot, stateChanged: !identical).ConfigureAwait(false);
            }

            if (!identical && _history is not null && _capturesSincePrune >= 30)
            {
                // Reset before pruning, so a failing prune waits another 30 changed captures
                // instead of retrying each time.
                _capturesSincePrune = 0;
                var pruned = await _history.PruneAsync().ConfigureAwait(false);
                if (pruned > 0)
                {
                    LogBootstrap.Capture.Information("Pruned {Count} old snapshots.", pruned);
                }
            }
        }
        catch (Exception ex)
        {
            // Callers discard this task, so every failure, pruning included, ends here as a
            // warning.
            LogBootstrap.Capture.Warning(ex, "Background capture failed.");
        }
        finally
        {
            Interlocked.Exchange(ref _capturing, 0);
            // Checked after _capturing is cleared, so the re-queued capture is not rejected as
            // overlapping.
            if (Volatile.Read(in _stableCommitRequested) == 1)
            {
                QueueCapture();
            }
        }
    }

    private async Task LearnClosedWindowSafeAsync(WindowSnapshot closed)
    {
        if (_placementLearning is null || _lifecycle?.IsFrozen == true)
        {
            return;
        }

        try
        {
            var snapshot = new SessionSnapshot
            {
                Id = closed.SessionSnapshotId == Guid.Empty ? Guid.NewGuid() : closed.SessionSnapshotId,
                WindowSnapshots = { closed }
            };
            await _placementLearning.LearnFromSnapshotAsync(snapshot, origin: PlacementOrigin.CloseObserved).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogBootstrap.Capture.Debug(ex, "Could not confirm placement for closed window {Hwnd}.", closed.SourceHwnd);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before Pause so that a timer firing now sees disposal in QueueCapture and returns.
        _disposed = true;
        Pause();
        _stablePlacementTimer?.Dispose();
        _reconcileTimer.Dispose();
        GC.SuppressFinalize(this);
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}
