/*
 * Holds a restore plan for one snapshot: per-window items with their planned actions, alerts and
 * match results, plan-wide alerts and desktop actions, tallies per outcome, and the
 * project-to-desktop mapping. All members are init-only except RestorePlanItem.Enabled, which
 * defaults to true and can be changed after construction.
 */
using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Matching;

namespace ProjectDesk.Domain.Restore;

public sealed class RestorePlan
{
    /// <summary>
    /// Each plan gets a fresh id and the current UTC time when constructed, unless the initializer
    /// sets them.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid SnapshotId { get; init; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public IReadOnlyList<RestorePlanItem> Items { get; init; } = [];
    public IReadOnlyList<RestorePlanAlert> GlobalAlerts { get; init; } = [];
    public IReadOnlyList<RestorePlanAction> DesktopActions { get; init; } = [];
    /// <summary>
    /// Nothing here derives the counters from Items, so they hold only the numbers the builder
    /// sets.
    /// </summary>
    public RestorePlanCounters Counters { get; init; } = new();

    /// <summary>Snapshot project id to its resolved Virtual Desktop id.</summary>
    public IReadOnlyDictionary<Guid, Guid> ProjectToDesktop { get; init; } = new Dictionary<Guid, Guid>();
}

public sealed class RestorePlanCounters
{
    public int Reused { get; init; }
    public int Launched { get; init; }
    public int Moved { get; init; }
    public int Ambiguous { get; init; }
    public int Ignored { get; init; }
    public int RequireUser { get; init; }
    public int Errors { get; init; }
    public int CreateDesktop { get; init; }
    public int WaitForWindow { get; init; }
}

public sealed class RestorePlanItem
{
    public Guid WindowSnapshotId { get; init; }
    /// <summary>
    /// Saved is required, so an item cannot be built without its window snapshot.
    /// </summary>
    public required WindowSnapshot Saved { get; init; }
    public string AdapterId { get; init; } = string.Empty;
    public Guid? TargetDesktopId { get; init; }
    public string? TargetDesktopName { get; init; }
    public string? TargetMonitorKey { get; init; }
    public IReadOnlyList<RestorePlanAction> Actions { get; init; } = [];
    public IReadOnlyList<RestorePlanAlert> Alerts { get; init; } = [];
    public bool Enabled { get; set; } = true;
    public long? ExistingHwnd { get; init; }
    public double MatchScore { get; init; }
    public MatchClassification MatchClassification { get; init; }
    public string? Summary { get; init; }
}

public sealed record RestorePlanAction(PlannedActionKind Kind, string? Detail = null);

public sealed record RestorePlanAlert(PlanAlertKind Kind, string Message);
