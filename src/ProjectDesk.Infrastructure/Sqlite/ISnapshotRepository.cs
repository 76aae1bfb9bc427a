using ProjectDesk.Domain.Entities;

namespace ProjectDesk.Infrastructure.Sqlite;

/// <summary>Session snapshots with their window and monitor rows.</summary>
public interface ISnapshotRepository
{
    /// <summary>The snapshot with its windows and monitors, or null when it is gone.</summary>
    Task<SessionSnapshot?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>The most recently updated snapshot.</summary>
    Task<SessionSnapshot?> GetLatestAsync(CancellationToken cancellationToken = default);

    /// <summary>The most recently updated snapshot marked healthy.</summary>
    Task<SessionSnapshot?> GetLatestHealthyAsync(CancellationToken cancellationToken = default);

    Task<WindowSnapshot?> GetWindowByIdAsync(Guid windowSnapshotId, CancellationToken cancellationToken = default);

    /// <summary>Every snapshot, newest first, with its window count (no child rows loaded).</summary>
    Task<IReadOnlyList<SnapshotHistoryEntry>> ListHistoryAsync(CancellationToken cancellationToken = default);

    Task MarkHealthyAsync(Guid snapshotId, CancellationToken cancellationToken = default);

    /// <summary>Inserts or replaces the snapshot together with its windows and monitors.</summary>
    Task SaveCurrentStateAsync(SessionSnapshot snapshot, CancellationToken cancellationToken = default);
}

/// <summary>One row of the snapshot history.</summary>
public sealed class SnapshotHistoryEntry
{
    public Guid Id { get; set; }
    public bool IsHealthy { get; set; }
    public int WindowCount { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
