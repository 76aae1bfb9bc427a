using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Enums;

namespace ProjectDesk.Infrastructure.Sqlite;

/// <summary>Session boundaries (logoff/shutdown records) and their consumption at the next start.</summary>
public sealed class SessionBoundaryRepository(SqliteConnectionFactory connections)
{
    public async Task UpsertAsync(SessionBoundary boundary, CancellationToken cancellationToken = default)
    {
        await using var connection = connections.OpenConnection();
        await connection.UpsertAsync(null, "SessionBoundaries", boundary, cancellationToken).ConfigureAwait(false);
    }

    public Task<SessionBoundary?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
        => GetOneAsync("SELECT * FROM SessionBoundaries WHERE Id = $id;", cancellationToken, ("$id", id));

    /// <summary>The newest confirmed boundary not yet consumed, or null.</summary>
    public Task<SessionBoundary?> GetLatestUnconsumedConfirmedAsync(CancellationToken cancellationToken = default)
        => GetOneAsync(
            "SELECT * FROM SessionBoundaries WHERE Kind = $kind AND ConsumedAt IS NULL ORDER BY COALESCE(ConfirmedAt, CreatedAt) DESC LIMIT 1;",
            cancellationToken, ("$kind", SessionBoundaryKind.Confirmed));

    public async Task MarkConsumedAsync(Guid id, DateTimeOffset consumedAt, CancellationToken cancellationToken = default)
    {
        await using var connection = connections.OpenConnection();
        await connection.ExecuteAsync(null, "UPDATE SessionBoundaries SET ConsumedAt = $at WHERE Id = $id;", cancellationToken,
                ("$id", id), ("$at", consumedAt))
            .ConfigureAwait(false);
    }

    private async Task<SessionBoundary?> GetOneAsync(string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] args)
    {
        await using var connection = connections.OpenConnection();
        return (await connection.QueryAsync<SessionBoundary>(sql, cancellationToken, args).ConfigureAwait(false)).FirstOrDefault();
    }
}
