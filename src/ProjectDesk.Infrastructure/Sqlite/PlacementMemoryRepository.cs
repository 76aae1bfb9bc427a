using ProjectDesk.Domain.Entities;

namespace ProjectDesk.Infrastructure.Sqlite;

/// <summary>Legacy learned placements, one row per logical window.</summary>
public sealed class PlacementMemoryRepository(SqliteConnectionFactory connections)
{
    public async Task<IReadOnlyList<PlacementMemory>> ListAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = connections.OpenConnection();
        return await connection.QueryAsync<PlacementMemory>("SELECT * FROM PlacementMemory;", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Remembers the window's placement under its logical key, preferring the normal (restored)
    /// bounds over the current ones so a maximized window keeps the size it returns to. A window
    /// without a logical key has nothing to be remembered under and is skipped.
    /// </summary>
    public async Task UpsertFromWindowAsync(WindowSnapshot window, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(window.LogicalWindowKey))
            return;

        var now = DateTimeOffset.UtcNow;
        var memory = new PlacementMemory
        {
            WindowSnapshotId = window.Id,
            LogicalWindowKey = window.LogicalWindowKey,
            AdapterId = window.AdapterId,
            ProjectSpaceId = window.ProjectSpaceId == Guid.Empty ? null : window.ProjectSpaceId,
            VirtualDesktopId = window.WindowsDesktopGuid,
            MonitorKey = window.MonitorKey,
            LeftPosition = window.NormalLeft ?? window.LeftPosition ?? 0,
            TopPosition = window.NormalTop ?? window.TopPosition ?? 0,
            Width = window.NormalWidth ?? window.Width ?? 0,
            Height = window.NormalHeight ?? window.Height ?? 0,
            ShowState = window.IsMaximized ? "Maximized" : window.IsMinimized ? "Minimized" : "Normal",
            LastSeenAt = window.LastSeenAt == default ? now : window.LastSeenAt,
            UpdatedAt = now
        };
        await using var connection = connections.OpenConnection();
        await connection.UpsertAsync(null, "PlacementMemory", memory, cancellationToken).ConfigureAwait(false);
    }
}
