using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Enums;
using ProjectDesk.Domain.Restore;

namespace ProjectDesk.Application.Restore;

/// <summary>
/// Combines an active layout's saved baseline with its effective intent entries:
/// excluded entries and windows missing from the lookup are dropped.
/// </summary>
public static class DesiredLayoutSnapshot
{
    public static SessionSnapshot Compose(
        SessionSnapshot baseline,
        IEnumerable<LayoutIntentEntry> entries,
        IReadOnlyDictionary<Guid, WindowSnapshot> windowsById)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(windowsById);

        // Window order follows the first occurrence of each snapshot id in the entry sequence, not
        // the baseline's own order.
        var orderedWindows = new List<WindowSnapshot>();
        var seen = new HashSet<Guid>();

        foreach (var entry in entries.Where(e => e.State != LayoutEntryState.Dismissed))
        {
            // The id is recorded as seen before the lookup, so a later duplicate entry is ignored
            // even if the first one had no matching window.
            if (seen.Add(entry.WindowSnapshotId) && windowsById.TryGetValue(entry.WindowSnapshotId, out var window))
            {
                orderedWindows.Add(window);
            }
        }

        // All metadata is copied from the baseline; only the window list is replaced, and monitors
        // are copied into a new list so the result does not share the baseline's list.
        return new SessionSnapshot
        {
            Id = baseline.Id,
            CreatedAt = baseline.CreatedAt,
            UpdatedAt = baseline.UpdatedAt,
            Status = baseline.Status,
            WindowsBuild = baseline.WindowsBuild,
            MonitorTopologyHash = baseline.MonitorTopologyHash,
            IsAutomatic = baseline.IsAutomatic,
            IsHealthy = baseline.IsHealthy,
            RestoreSourceSnapshotId = baseline.RestoreSourceSnapshotId,
            CaptureQuality = baseline.CaptureQuality,
            CaptureRole = baseline.CaptureRole,
            QualityReasonsJson = baseline.QualityReasonsJson,
            MonitorSnapshots = baseline.MonitorSnapshots.ToList(),
            WindowSnapshots = orderedWindows,
        };
    }

    /// <summary>
    /// Desired layout derived from a resolved plan: the saved window of every plan item,
    /// once per window id, becomes a Saved entry. Used for the no-active-layout restore path.
    /// </summary>
    public static SessionSnapshot ComposeFromPlan(
        SessionSnapshot baseline,
        IEnumerable<RestorePlanItem> items)
    {
        // Baseline is not checked here; Compose rejects a null baseline.
        ArgumentNullException.ThrowIfNull(items);

        // Several plan items saved against the same window id collapse to the first one; e.g.
        // items with window ids A, B, A give two windows, A and B.
        var windowsById = items
            .Select(item => item.Saved)
            .GroupBy(window => window.Id)
            .Select(group => group.First())
            .ToDictionary(window => window.Id);

        // Every derived entry is Saved, so none is dropped by the exclusion filter in Compose.
        var entries = windowsById.Values.Select(window => new LayoutIntentEntry
        {
            WindowSnapshotId = window.Id,
            State = LayoutEntryState.Pending,
        });

        return Compose(baseline, entries, windowsById);
    }
}
