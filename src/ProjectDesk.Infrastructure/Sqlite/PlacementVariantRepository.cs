using ProjectDesk.Domain.Entities;

namespace ProjectDesk.Infrastructure.Sqlite;

/// <summary>Placement variants, one row per logical window and topology profile.</summary>
public sealed class PlacementVariantRepository(SqliteConnectionFactory connections)
{
    public async Task<PlacementVariant?> GetAsync(string logicalWindowKey, Guid topologyProfileId, CancellationToken cancellationToken = default)
    {
        await using var connection = connections.OpenConnection();
        return (await connection.QueryAsync<PlacementVariant>(
                "SELECT * FROM PlacementVariants WHERE LogicalWindowKey = $key AND TopologyProfileId = $profile;",
                cancellationToken, ("$key", logicalWindowKey), ("$profile", topologyProfileId))
            .ConfigureAwait(false)).FirstOrDefault();
    }

    public async Task<IReadOnlyCollection<PlacementVariant>> ListForTopologyAsync(Guid profileId, CancellationToken cancellationToken = default)
    {
        await using var connection = connections.OpenConnection();
        return await connection.QueryAsync<PlacementVariant>(
                "SELECT * FROM PlacementVariants WHERE TopologyProfileId = $profile;", cancellationToken, ("$profile", profileId))
            .ConfigureAwait(false);
    }

    /// <summary>Snapshots that confirmed a variant; history pruning keeps them.</summary>
    public async Task<IEnumerable<Guid>> ListProtectedSnapshotIdsAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = connections.OpenConnection();
        return await connection.QueryGuidsAsync(
                "SELECT DISTINCT ConfirmedSnapshotId FROM PlacementVariants WHERE ConfirmedSnapshotId IS NOT NULL;", cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task UpsertAsync(PlacementVariant variant, CancellationToken cancellationToken = default)
    {
        await using var connection = connections.OpenConnection();
        await connection.UpsertAsync(null, "PlacementVariants", variant, cancellationToken).ConfigureAwait(false);
    }
}
