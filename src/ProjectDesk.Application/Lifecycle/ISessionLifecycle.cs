/*
 * Exposes the app-wide session state, whether it is frozen, and the active boundary id, with calls
 * to request, confirm or cancel an end and to handle suspend and resume.
 */
using ProjectDesk.Domain.Entities;

namespace ProjectDesk.Application.Lifecycle;

/// <summary>App-global, single-source session lifecycle. All session-stopping triggers go through RequestEndAsync.</summary>
public interface ISessionLifecycle
{
    SessionLifecycleState State { get; }
    /// <summary>
    /// WindowMonitorService reads this to skip events, captures, learning and adoption.
    /// </summary>
    bool IsFrozen { get; }
    Guid? ActiveBoundaryId { get; }

    Task<SessionBoundary> RequestEndAsync(string reason, Guid? snapshotId = null, CancellationToken cancellationToken = default);

    Task ConfirmEndAsync(CancellationToken cancellationToken = default);

    Task CancelEndAsync(CancellationToken cancellationToken = default);

    void OnSuspend();
    void OnResume();
}
