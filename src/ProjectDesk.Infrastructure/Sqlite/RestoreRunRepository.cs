using ProjectDesk.Domain.Entities;

namespace ProjectDesk.Infrastructure.Sqlite;

/// <summary>Restore runs, written when a run starts and again as it finishes.</summary>
public sealed class RestoreRunRepository(SqliteConnectionFactory connections)
{
    public async Task UpsertAsync(RestoreRun run, CancellationToken cancellationToken = default)
    {
        await using var connection = connections.OpenConnection();
        await connection.UpsertAsync(null, "RestoreRuns", run, cancellationToken).ConfigureAwait(false);
    }
}
