using System.Security.Cryptography;
using System.Text;
using ProjectDesk.Domain.Entities;

namespace ProjectDesk.Infrastructure.Sqlite;

/// <summary>Monitor topology profiles, one per distinct monitor arrangement.</summary>
public sealed class TopologyProfileRepository(SqliteConnectionFactory connections)
{
    /// <summary>
    /// Finds or creates the profile of this exact monitor set: each monitor's stable id (its
    /// legacy key when it has none) with its bounds, sorted, so enumeration order does not matter.
    /// A known profile keeps its Id and FirstSeenAt and gets a fresh LastSeenAt.
    /// </summary>
    public async Task<MonitorTopologyProfile> UpsertFromMonitorsAsync(IReadOnlyList<MonitorSnapshot> monitors, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(monitors);
        var canonical = string.Join(";", monitors
            .Select(m => $"{m.StableMonitorId ?? m.MonitorKey}@{m.LeftPosition},{m.TopPosition},{m.Width}x{m.Height}")
            .Order(StringComparer.OrdinalIgnoreCase));
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical.ToUpperInvariant())));
        var now = DateTimeOffset.UtcNow;

        await using var connection = connections.OpenConnection();
        var profile = (await connection.QueryAsync<MonitorTopologyProfile>(
                    "SELECT * FROM MonitorTopologyProfiles WHERE IdentityHash = $hash;", cancellationToken, ("$hash", hash))
                .ConfigureAwait(false)).FirstOrDefault()
            ?? new MonitorTopologyProfile { Id = Guid.NewGuid(), CanonicalIdentity = canonical, IdentityHash = hash, FirstSeenAt = now };

        var ordered = monitors.OrderBy(m => m.LeftPosition).ThenBy(m => m.TopPosition).ToArray();
        profile.FriendlyName = string.Join(" + ", ordered.Select(m => string.IsNullOrWhiteSpace(m.FriendlyName) ? $"{m.Width}x{m.Height}" : m.FriendlyName));
        profile.MonitorCount = monitors.Count;
        profile.PrimaryStableId = monitors.FirstOrDefault(m => m.IsPrimary)?.StableMonitorId;
        profile.LastSeenAt = now;
        await connection.UpsertAsync(null, "MonitorTopologyProfiles", profile, cancellationToken).ConfigureAwait(false);
        return profile;
    }
}
