using ProjectDesk.Domain.Entities;

namespace ProjectDesk.Infrastructure.Sqlite;

/// <summary>Project spaces (soft-deletable) and their virtual-desktop bindings.</summary>
public sealed class ProjectSpaceRepository(SqliteConnectionFactory connections)
{
    /// <summary>Spaces by SortOrder then name; soft-deleted ones only when includeDeleted is set.</summary>
    public async Task<IReadOnlyList<ProjectSpace>> ListAsync(bool includeDeleted = false, CancellationToken cancellationToken = default)
    {
        await using var connection = connections.OpenConnection();
        return await connection.QueryAsync<ProjectSpace>(
                "SELECT * FROM ProjectSpaces WHERE $includeDeleted = 1 OR IsDeleted = 0 ORDER BY SortOrder, Name;",
                cancellationToken, ("$includeDeleted", includeDeleted))
            .ConfigureAwait(false);
    }

    /// <summary>Live (not deleted) spaces; the form callers use when they pass only a token.</summary>
    public Task<IReadOnlyList<ProjectSpace>> ListAsync(CancellationToken cancellationToken)
        => ListAsync(false, cancellationToken);

    public async Task<ProjectSpace?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var connection = connections.OpenConnection();
        return (await connection.QueryAsync<ProjectSpace>("SELECT * FROM ProjectSpaces WHERE Id = $id;", cancellationToken, ("$id", id))
            .ConfigureAwait(false)).FirstOrDefault();
    }

    public async Task UpsertAsync(ProjectSpace space, CancellationToken cancellationToken = default)
    {
        await using var connection = connections.OpenConnection();
        await connection.UpsertAsync(null, "ProjectSpaces", space, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<DesktopBinding>> ListBindingsAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = connections.OpenConnection();
        return await connection.QueryAsync<DesktopBinding>("SELECT * FROM DesktopBindings ORDER BY rowid;", cancellationToken).ConfigureAwait(false);
    }

    public async Task UpsertBindingAsync(DesktopBinding binding, CancellationToken cancellationToken = default)
    {
        await using var connection = connections.OpenConnection();
        await connection.UpsertAsync(null, "DesktopBindings", binding, cancellationToken).ConfigureAwait(false);
    }

    public Task SoftDeleteAsync(Guid id, CancellationToken cancellationToken = default)
        => ExecuteAsync("UPDATE ProjectSpaces SET IsDeleted = 1, DeletedAt = $now, UpdatedAt = $now WHERE Id = $id;", id, cancellationToken);

    public Task UndeleteAsync(Guid id, CancellationToken cancellationToken = default)
        => ExecuteAsync("UPDATE ProjectSpaces SET IsDeleted = 0, DeletedAt = NULL, UpdatedAt = $now WHERE Id = $id;", id, cancellationToken);

    /// <summary>Removes the space for good, with its bindings.</summary>
    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
        => ExecuteAsync("DELETE FROM DesktopBindings WHERE ProjectSpaceId = $id; DELETE FROM ProjectSpaces WHERE Id = $id;", id, cancellationToken);

    private async Task ExecuteAsync(string sql, Guid id, CancellationToken cancellationToken)
    {
        await using var connection = connections.OpenConnection();
        await connection.ExecuteAsync(null, sql, cancellationToken, ("$id", id), ("$now", DateTimeOffset.UtcNow)).ConfigureAwait(false);
    }
}
