using Microsoft.Data.Sqlite;
using ProjectDesk.Domain.Entities;
using ProjectDesk.Infrastructure.Sqlite;

namespace ProjectDesk.Application.Capture;

/// <summary>
/// Retention rules for the idle snapshot history:
/// - Keep the most recent N snapshots (default 20).
/// - Also keep at least one snapshot per day for the last D days (default 30).
/// Snapshots that meet no criterion are deleted together with their window/monitor rows.
/// </summary>
public sealed class SnapshotHistoryPolicy(
    ISnapshotRepository snapshots,
    SqliteConnectionFactory connections,
    LayoutIntentRepository? layouts = null,
    int recentSnapshotCount = SnapshotHistoryPolicy.DefaultRecentSnapshotCount,
    int dailyRetentionDays = SnapshotHistoryPolicy.DefaultDailyRetentionDays,
    PlacementMemoryRepository? placementMemory = null,
    PlacementVariantRepository? placementVariants = null)
{
    /// <summary>
    /// Defaults used when the constructor is given no counts; the live values are clamped copies in
    /// RecentCount and RetentionDays.
    /// </summary>
    public const int DefaultRecentSnapshotCount = 20;
    public const int DefaultDailyRetentionDays = 30;

    // Legacy aliases (kept for callers)
    public const int RecentSnapshotCount = DefaultRecentSnapshotCount;
    public const int DailyRetentionDays = DefaultDailyRetentionDays;

    /// <summary>
    /// Clamped so at least one recent snapshot is always kept; a zero or negative count becomes 1,
    /// and anything over 500 becomes 500.
    /// </summary>
    public int RecentCount { get; private set; } = Math.Clamp(recentSnapshotCount, 1, 500);
    public int RetentionDays { get; private set; } = Math.Clamp(dailyRetentionDays, 1, 3650);

    /// <summary>
    /// Changes the limits for the next prune only; it does not prune by itself. Out-of-range values
    /// are clamped as in the constructor.
    /// </summary>
    public void Configure(int recentSnapshotCount, int dailyRetentionDays)
    {
        RecentCount = Math.Clamp(recentSnapshotCount, 1, 500);
        RetentionDays = Math.Clamp(dailyRetentionDays, 1, 3650);
    }

    /// <summary>
    /// Builds a keep-set from every rule, then deletes everything else in one transaction. Returns
    /// the number of snapshots deleted, or 0 when nothing was removed.
    /// </summary>
    public async Task<int> PruneAsync(CancellationToken cancellationToken = default)
    {
        var history = await snapshots.ListHistoryAsync(cancellationToken).ConfigureAwait(false);

        // The first RecentCount entries of the history are treated as the most recent ones, so
        // this depends on the order ListHistoryAsync returns.
        var keep = new HashSet<Guid>(
            history.Take(RecentCount).Select(s => s.Id));

        // The latest healthy snapshot is kept regardless of age, so a restore always finds one;
        // older healthy ones are kept only by the other rules.
        foreach (var s in history.Where(s => s.IsHealthy).Take(1))
        {
            keep.Add(s.Id);
        }

        // The richest captures overall are always kept.
        foreach (var top in history.OrderByDescending(s => s.WindowCount).ThenByDescending(s => s.UpdatedAt).Take(5))
        {
            keep.Add(top.Id);
        }

        // Peak is measured over healthy snapshots only — a failed/degraded capture (OS busy, hwnd
        // filtered out, enumeration error) has a few windows and would otherwise lower the
        // high-water mark so that thin complete snapshots masquerade as "rich" and survive.
        var maxWindows = history.Where(s => s.IsHealthy).Select(s => s.WindowCount).DefaultIfEmpty(0).Max();
        if (maxWindows > 0)
        {
            // Rich captures survive longer: the latest snapshots with at least 60% of the peak window count are protected.
            var floor = Math.Max(3, (int)Math.Ceiling(maxWindows * 0.6));
            foreach (var rich in history.Where(x => x.WindowCount >= floor)
                         .OrderByDescending(x => x.UpdatedAt).Take(10))
            {
                keep.Add(rich.Id);
            }
        }

        var now = DateTimeOffset.UtcNow;
        // The cutoff is midnight UTC D days back, so a snapshot from early on the first day still
        // counts as inside the window.
        var cutoff = now.UtcDateTime.Date.AddDays(-RetentionDays);

        // Keep the snapshot richest in each day (window_count DESC) within the retention window.
        foreach (var day in history.Where(s => s.UpdatedAt >= cutoff)
                     .GroupBy(s => s.UpdatedAt.UtcDateTime.Date))
        {
            keep.Add(day.OrderByDescending(s => s.WindowCount).ThenByDescending(s => s.UpdatedAt).First().Id);
        }

        if (layouts is not null)
        {
            // Snapshots referenced by layouts, learned placements or placement variants are kept
            // even if every other rule would drop them.
            foreach (var id in await layouts.GetProtectedSnapshotIdsAsync(cancellationToken).ConfigureAwait(false))
            {
                keep.Add(id);
            }
        }

        if (placementMemory is not null)
        {
            var memories = await placementMemory.ListAsync(cancellationToken).ConfigureAwait(false);
            // Memories point at a window row, not a session, so each one is resolved to its parent
            // snapshot. This costs one lookup per memory, and a memory whose window is already
            // gone protects nothing.
            foreach (var windowSnapshotId in memories.Where(m => m.WindowSnapshotId is not null)
                         .Select(m => m.WindowSnapshotId!.Value))
            {
                var window = await snapshots.GetWindowByIdAsync(windowSnapshotId, cancellationToken).ConfigureAwait(false);
                if (window is not null)
                {
                    keep.Add(window.SessionSnapshotId);
                }
            }
        }

        if (placementVariants is not null)
        {
            foreach (var id in await placementVariants.ListProtectedSnapshotIdsAsync(cancellationToken).ConfigureAwait(false))
            {
                keep.Add(id);
            }
        }

        var discard = history.Where(s => !keep.Contains(s.Id)).Select(s => s.Id).ToArray();
        if (discard.Length == 0)
        {
            return 0;
        }

        await using var connection = connections.OpenConnection();
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        // Child window and monitor rows are deleted before the session row. If any delete fails,
        // nothing is committed and every snapshot survives.
        foreach (var id in discard)
        {
            var idText = id.ToString("D");
            await ExecAsync(connection, transaction, "DELETE FROM WindowSnapshots WHERE SessionSnapshotId = $id;", idText, cancellationToken)
                .ConfigureAwait(false);
            await ExecAsync(connection, transaction, "DELETE FROM MonitorSnapshots WHERE SessionSnapshotId = $id;", idText, cancellationToken)
                .ConfigureAwait(false);
            await ExecAsync(connection, transaction, "DELETE FROM SessionSnapshots WHERE Id = $id;", idText, cancellationToken)
                .ConfigureAwait(false);
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return discard.Length;
    }

    private static async Task ExecAsync(SqliteConnection connection, SqliteTransaction transaction, string sql, string id, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
