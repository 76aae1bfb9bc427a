namespace ProjectDesk.Domain.Entities;

/// <summary>
/// Structural coordinates remembered for a stable logical window.
/// </summary>
public sealed class PlacementMemory
{
    /// <summary>FK to the WindowSnapshot row this placement descends from.</summary>
    public Guid? WindowSnapshotId { get; set; }

    public string LogicalWindowKey { get; set; } = string.Empty;

    public string AdapterId { get; set; } = string.Empty;

    /// <summary>
    /// Confidence defaults to 1.0, so a row created without an explicit score counts at full
    /// confidence.
    /// </summary>
    public double Confidence { get; set; } = 1.0;
    public Guid? ProjectSpaceId { get; set; }
    public Guid? VirtualDesktopId { get; set; }
    public string? MonitorKey { get; set; }

    /// <summary>
    /// Coordinates are doubles here, while WindowSnapshot stores ints. Values copied from a
    /// snapshot convert without loss.
    /// </summary>
    public double LeftPosition { get; set; }
    public double TopPosition { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }

    public string? ShowState { get; set; }
    public DateTimeOffset LastSeenAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    public string? Note { get; set; }
}
