using ProjectDesk.Application.Services;
using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Enums;
using ProjectDesk.Infrastructure.Sqlite;
using ProjectDesk.Infrastructure.Startup;

namespace ProjectDesk.Application.Lifecycle;

/// <summary>
/// Records the end of a session as a boundary: provisional when the end is requested, confirmed
/// when it really happens (the next start activates it), cancelled when it is vetoed. From the
/// request until a cancel, and between suspend and resume, the session is frozen.
/// </summary>
public sealed class SessionLifecycleService(
    SessionBoundaryRepository boundaries,
    ISystemClock clock,
    ISnapshotRepository snapshots) : ISessionLifecycle
{
    private readonly object _sync = new();
    private SessionLifecycleState _state = SessionLifecycleState.Running;
    // The state a resume returns to.
    private SessionLifecycleState _stateBeforeSuspend = SessionLifecycleState.Running;
    private Guid? _activeBoundaryId;

    public SessionLifecycleState State
    {
        get { lock (_sync) return _state; }
    }

    /// <summary>Frozen from an end request until it is cancelled, and while suspended.</summary>
    public bool IsFrozen => State is SessionLifecycleState.EndingRequested
        or SessionLifecycleState.Frozen
        or SessionLifecycleState.ConfirmedEnded;

    public Guid? ActiveBoundaryId
    {
        get { lock (_sync) return _activeBoundaryId; }
    }

    /// <summary>
    /// Stores a provisional boundary with the snapshot the next start should bring back: the one
    /// given, else the latest snapshot.
    /// </summary>
    public async Task<SessionBoundary> RequestEndAsync(string reason, Guid? snapshotId = null, CancellationToken cancellationToken = default)
    {
        // Frozen first, so no capture or learning runs while the boundary is written.
        SetState(SessionLifecycleState.EndingRequested, null);
        snapshotId ??= (await snapshots.GetLatestAsync(cancellationToken).ConfigureAwait(false))?.Id;
        var boundary = new SessionBoundary
        {
            Id = Guid.NewGuid(),
            Kind = SessionBoundaryKind.Provisional,
            CreatedAt = clock.UtcNow,
            SnapshotId = snapshotId,
            Reason = reason,
            WindowsBuild = WindowsVersionDetector.Detect().Build.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
        await boundaries.UpsertAsync(boundary, cancellationToken).ConfigureAwait(false);
        SetState(SessionLifecycleState.EndingRequested, boundary.Id);
        return boundary;
    }

    /// <summary>Promotes the active boundary to Confirmed; the session stays frozen until exit.</summary>
    public Task ConfirmEndAsync(CancellationToken cancellationToken = default)
        => CloseActiveAsync(SessionBoundaryKind.Confirmed, SessionLifecycleState.ConfirmedEnded, cancellationToken);

    /// <summary>Marks the active boundary Cancelled and lets the session go on unfrozen.</summary>
    public Task CancelEndAsync(CancellationToken cancellationToken = default)
        => CloseActiveAsync(SessionBoundaryKind.Cancelled, SessionLifecycleState.Cancelled, cancellationToken);

    public void OnSuspend()
    {
        lock (_sync)
        {
            // An end already in progress stays as it is; it is frozen anyway.
            if (_state is SessionLifecycleState.Running or SessionLifecycleState.Cancelled)
            {
                _stateBeforeSuspend = _state;
                _state = SessionLifecycleState.Frozen;
            }
        }
    }

    public void OnResume()
    {
        lock (_sync)
        {
            if (_state == SessionLifecycleState.Frozen)
                _state = _stateBeforeSuspend;
        }
    }

    private async Task CloseActiveAsync(SessionBoundaryKind kind, SessionLifecycleState state, CancellationToken cancellationToken)
    {
        var id = ActiveBoundaryId;
        var boundary = id is null ? null : await boundaries.GetByIdAsync(id.Value, cancellationToken).ConfigureAwait(false);
        if (boundary is not null)
        {
            boundary.Kind = kind;
            if (kind == SessionBoundaryKind.Confirmed)
                boundary.ConfirmedAt = clock.UtcNow;
            await boundaries.UpsertAsync(boundary, cancellationToken).ConfigureAwait(false);
        }

        SetState(state, state == SessionLifecycleState.ConfirmedEnded ? id : null);
    }

    private void SetState(SessionLifecycleState state, Guid? boundaryId)
    {
        lock (_sync)
        {
            _state = state;
            _activeBoundaryId = boundaryId;
        }
    }
}
