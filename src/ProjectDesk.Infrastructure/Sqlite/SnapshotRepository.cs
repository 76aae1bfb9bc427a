using Microsoft.Data.Sqlite;
using ProjectDesk.Domain.Entities;

namespace ProjectDesk.Infrastructure.Sqlite;

public sealed class SnapshotRepository(SqliteConnectionFactory connections) : ISnapshotRepository
{
    public Task<SessionSnapshot?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
        => GetOneAsync("SELECT * FROM SessionSnapshots WHERE Id = $id;", cancellationToken, ("$id", id));

    public Task<SessionSnapshot?> GetLatestAsync(CancellationToken cancellationToken = default)
        => GetOneAsync("SELECT * FROM SessionSnapshots ORDER BY UpdatedAt DESC, CreatedAt DESC LIMIT 1;", cancellationToken);

    public Task<SessionSnapshot?> GetLatestHealthyAsync(CancellationToken cancellationToken = default)
        => GetOneAsync("SELECT * FROM SessionSnapshots WHERE IsHealthy = 1 ORDER BY UpdatedAt DESC, CreatedAt DESC LIMIT 1;", cancellationToken);

    public async Task<WindowSnapshot?> GetWindowByIdAsync(Guid windowSnapshotId, CancellationToken cancellationToken = default)
    {
        await using var connection = connections.OpenConnection();
        return (await connection.QueryAsync<WindowSnapshot>("SELECT * FROM WindowSnapshots WHERE Id = $id;", cancellationToken, ("$id", windowSnapshotId))
            .ConfigureAwait(false)).FirstOrDefault();
    }

    public async Task<IReadOnlyList<SnapshotHistoryEntry>> ListHistoryAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = connections.OpenConnection();
        return await connection.QueryAsync<SnapshotHistoryEntry>(
                """
                SELECT s.Id, s.IsHealthy, s.UpdatedAt,
                       (SELECT COUNT(*) FROM WindowSnapshots w WHERE w.SessionSnapshotId = s.Id) AS WindowCount
                FROM SessionSnapshots s ORDER BY s.UpdatedAt DESC, s.CreatedAt DESC;
                """, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task MarkHealthyAsync(Guid snapshotId, CancellationToken cancellationToken = default)
    {
        await using var connection = connections.OpenConnection();
        await connection.ExecuteAsync(null, "UPDATE SessionSnapshots SET IsHealthy = 1 WHERE Id = $id;", cancellationToken, ("$id", snapshotId))
            .ConfigureAwait(false);
    }

    public async Task SaveCurrentStateAsync(SessionSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        await using var connection = connections.OpenConnection();
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        // Saving the same snapshot again (e.g. with a new capture role) replaces its child rows.
        await connection.UpsertAsync(transaction, "SessionSnapshots", snapshot, cancellationToken).ConfigureAwait(false);
        await connection.ExecuteAsync(transaction,
                "DELETE FROM WindowSnapshots WHERE SessionSnapshotId = $id; DELETE FROM MonitorSnapshots WHERE SessionSnapshotId = $id;",
                cancellationToken, ("$id", snapshot.Id))
            .ConfigureAwait(false);
        foreach (var window in snapshot.WindowSnapshots)
        {
            window.SessionSnapshotId = snapshot.Id;
            await connection.UpsertAsync(transaction, "WindowSnapshots", window, cancellationToken).ConfigureAwait(false);
        }
        foreach (var monitor in snapshot.MonitorSnapshots)
        {
            monitor.SessionSnapshotId = snapshot.Id;
            await connection.UpsertAsync(transaction, "MonitorSnapshots", monitor, cancellationToken).ConfigureAwait(false);
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Loads the first matching snapshot with its windows and monitors in capture order.</summary>
    private async Task<SessionSnapshot?> GetOneAsync(string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] args)
    {
        await using var connection = connections.OpenConnection();
        var snapshot = (await connection.QueryAsync<SessionSnapshot>(sql, cancellationToken, args).ConfigureAwait(false)).FirstOrDefault();
        if (snapshot is null)
            return null;

        snapshot.WindowSnapshots = await connection.QueryAsync<WindowSnapshot>(
            "SELECT * FROM WindowSnapshots WHERE SessionSnapshotId = $id ORDER BY rowid;", cancellationToken, ("$id", snapshot.Id)).ConfigureAwait(false);
        snapshot.MonitorSnapshots = await connection.QueryAsync<MonitorSnapshot>(
            "SELECT * FROM MonitorSnapshots WHERE SessionSnapshotId = $id ORDER BY rowid;", cancellationToken, ("$id", snapshot.Id)).ConfigureAwait(false);
        return snapshot;
    }
}
