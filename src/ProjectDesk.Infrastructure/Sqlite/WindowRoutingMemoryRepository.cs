using ProjectDesk.Domain.Entities;

namespace ProjectDesk.Infrastructure.Sqlite;

/// <summary>Routing memory, one row per logical window.</summary>
public sealed class WindowRoutingMemoryRepository(SqliteConnectionFactory connections)
{
    public async Task UpsertAsync(WindowRoutingMemory memory, CancellationToken cancellationToken = default)
    {
        await using var connection = connections.OpenConnection();
        await connection.UpsertAsync(null, "WindowRoutingMemory", memory, cancellationToken).ConfigureAwait(false);
    }
}
