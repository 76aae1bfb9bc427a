using ProjectDesk.Domain.Enums;

namespace ProjectDesk.Domain.Entities;

/// <summary>
/// Exact layout fingerprint: one window's normal coordinates in one topology.
/// </summary>
public sealed class PlacementVariant
{
    public string LogicalWindowKey { get; set; } = string.Empty;
    /// <summary>
    /// A window key plus a topology profile picks out one variant, so the same window can have one
    /// row per topology.
    /// </summary>
    public Guid TopologyProfileId { get; set; }
    public string? StableMonitorId { get; set; }

    /// <summary>
    /// Normalized stable key WITHIN this topology.
    /// Display index must NEVER be hashed here.
    /// </summary>
    public string? MonitorKey { get; set; }

    /// <summary>Normal rect — where the window *will* appear.</summary>
    public double LeftPosition { get; set; }
    public double TopPosition { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }

    /// <summary>
    /// Monitor-relative proportions.
    /// </summary>
    public double? RelativeLeft { get; set; }
    public double? RelativeTop { get; set; }
    public double? RelativeWidth { get; set; }
    public double? RelativeHeight { get; set; }

    /// <summary>
    /// How this specific topology's coordinates entered the system.
    /// </summary>
    public PlacementOrigin Origin { get; set; }

    /// <summary>
    /// The Normal fields are nullable and separate from the main rect. Null means no normal rect
    /// was recorded for this topology.
    /// </summary>
    public double? NormalLeft { get; set; }
    public double? NormalTop { get; set; }
    public double? NormalWidth { get; set; }
    public double? NormalHeight { get; set; }

    public string? ShowState { get; set; }

    public DateTimeOffset LastSeenAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    public string? Note { get; set; }
    public Guid? ConfirmedSnapshotId { get; set; }
    /// <summary>
    /// Defaults to 1.0, so a variant created without a score counts at full confidence.
    /// </summary>
    public double Confidence { get; set; } = 1.0;
}
