/*
 * Collapses bursts of display-change notifications into one stabilization run. Each
 * NotifyDisplayChange bumps a generation counter and restarts a one-shot timer. A run is
 * serialized by a semaphore and refreshes the topology through PlacementLearningService. It then
 * has the LayoutEnforcer reapply variants for a known profile, or apply a conservative fallback
 * for a new one. A run abandons itself when its generation is stale, the lifecycle is frozen or
 * the coordinator is disposed.
 */
using ProjectDesk.Application.Lifecycle;
using ProjectDesk.Application.Restore;
using ProjectDesk.Infrastructure.Logging;

namespace ProjectDesk.Application.Topology;

/// <summary>
/// Single orchestration point for display topology changes.
/// Multiple WM_DISPLAYCHANGE bursts become exactly one stabilization operation.
/// </summary>
public sealed class TopologyChangeCoordinator : IDisposable
{
    private readonly PlacementLearningService _learning;
    private readonly TopologySession _session;
    private readonly LayoutEnforcer? _enforcer;
    private readonly ISessionLifecycle? _lifecycle;
    private readonly TimeSpan _stabilizeDelay;
    private readonly object _sync = new();
    private readonly SemaphoreSlim _runGate = new(1, 1);
    private Timer? _timer;
    private bool _disposed;
    /// <summary>
    /// Written under _sync and read with Volatile.Read; a run proceeds only while its captured
    /// value still equals this.
    /// </summary>
    private int _generation;
    /// <summary>
    /// The profile the enforcer last ran for, used to skip reapplying variants to an unchanged
    /// known profile.
    /// </summary>
    private Guid? _lastAppliedProfileId;

    public TopologyChangeCoordinator(
        PlacementLearningService learning,
        TopologySession session,
        LayoutEnforcer? enforcer = null,
        ISessionLifecycle? lifecycle = null,
        TimeSpan? stabilizeDelay = null)
    {
        _learning = learning;
        _session = session;
        _enforcer = enforcer;
        _lifecycle = lifecycle;
        _stabilizeDelay = stabilizeDelay ?? TimeSpan.FromSeconds(2.5);
    }

    public void NotifyDisplayChange()
    {
        if (_disposed || (_lifecycle?.IsFrozen ?? false))
            return;

        int generation;
        lock (_sync)
        {
            // Replacing the timer means that with three changes 1 s apart and the default 2.5 s
            // delay, only the third timer fires, about 2.5 s after the last change. The callback
            // discards the returned task, and failures are logged inside it.
            generation = ++_generation;
            _timer?.Dispose();
            _timer = new Timer(
                _ => _ = StabilizeGenerationAsync(generation, CancellationToken.None),
                null,
                _stabilizeDelay,
                Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Uses the current generation, so a manual run is abandoned if a display change arrives while
    /// it runs.
    /// </summary>
    public Task StabilizeAsync(CancellationToken cancellationToken = default)
        => StabilizeGenerationAsync(Volatile.Read(ref _generation), cancellationToken);

    private async Task StabilizeGenerationAsync(int generation, CancellationToken cancellationToken)
    {
        if (_lifecycle?.IsFrozen ?? false)
            return;

        // The wait sits outside the try, so a cancelled wait throws to the caller without
        // releasing a slot it never acquired.
        await _runGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_disposed || generation != Volatile.Read(ref _generation) || (_lifecycle?.IsFrozen ?? false))
                return;

            var previousId = _session.CurrentProfileId;
            var profile = await _learning.EnsureCurrentTopologyAsync(cancellationToken).ConfigureAwait(false);
            var status = _session.GetStatus();

            // A newer event may have superseded this burst while persistence was running.
            if (_disposed || generation != Volatile.Read(ref _generation) || (_lifecycle?.IsFrozen ?? false))
                return;

            LogBootstrap.Restore.Information(
                "Topology stabilized: {Name} known={Known} monitors={Count} id={Id}",
                status.FriendlyName, status.IsKnown, status.MonitorCount, profile.Id);

            if (_enforcer is null)
                return;

            // The skip needs both the last applied id and the pre-refresh id to match, so leaving
            // a profile and returning reapplies its variants. The unknown branch has no skip and
            // runs the fallback every time.
            if (status.IsKnown)
            {
                // Reapply once per profile, or whenever the profile identity changes.
                if (_lastAppliedProfileId == profile.Id && previousId == profile.Id)
                    return;

                await _enforcer.ApplyTopologyVariantsAsync(cancellationToken).ConfigureAwait(false);
                _lastAppliedProfileId = profile.Id;
            }
            else
            {
                await _enforcer.ApplyConservativeTopologyFallbackAsync(cancellationToken).ConfigureAwait(false);
                _lastAppliedProfileId = profile.Id;
            }
        }
        catch (Exception ex)
        {
            LogBootstrap.Restore.Warning(ex, "Topology stabilization failed.");
        }
        finally
        {
            _runGate.Release();
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // The generation bump under the lock makes any pending or running stabilization fail its
        // generation check.
        _disposed = true;
        lock (_sync)
        {
            _generation++;
            _timer?.Dispose();
            _timer = null;
        }
    }
}
