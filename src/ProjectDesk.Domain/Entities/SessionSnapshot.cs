using ProjectDesk.Domain.Enums;

namespace ProjectDesk.Domain.Entities;

public sealed class SessionSnapshot
{
    public Guid Id { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public string WindowsBuild { get; set; } = string.Empty;
    /// <summary>
    /// New snapshots default to Current. IsAutomatic defaults to false, so a snapshot is treated as
    /// manual unless flagged otherwise.
    /// </summary>
    public SnapshotStatus Status { get; set; } = SnapshotStatus.Current;

    public string? MonitorTopologyHash { get; set; }

    /// <summary>
    /// Both collections start empty, never null, so a snapshot with no windows or monitors still
    /// iterates safely.
    /// </summary>
    public ICollection<WindowSnapshot> WindowSnapshots { get; set; } = [];
    public ICollection<MonitorSnapshot> MonitorSnapshots { get; set; } = [];
    public bool IsAutomatic { get; set; } = false;
    public bool IsHealthy { get; set; }

    /// <summary>The snapshot this snapshot was derived from by a restore (null for captures).</summary>
    public Guid? RestoreSourceSnapshotId { get; set; }

    /// <summary>Receipt-level capture quality. Null on legacy rows.</summary>
    public CaptureQuality? CaptureQuality { get; set; }

    /// <summary>Receipt-level semantic role. Null on legacy rows.</summary>
    public CaptureRole? CaptureRole { get; set; }

    /// <summary>JSON array of string reason codes explaining the quality classification. Null on legacy rows.</summary>
    public string? QualityReasonsJson { get; set; }
}
