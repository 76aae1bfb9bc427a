/*
 * Holds a remembered routing for one logical window, named by its logical window key and adapter
 * id, to a project space and a virtual desktop, both optional.
 */
namespace ProjectDesk.Domain.Entities;

/// <summary>
/// User routing memory for a stable logical window.
/// </summary>
public sealed class WindowRoutingMemory
{
    public string LogicalWindowKey { get; set; } = string.Empty;
    public string AdapterId { get; set; } = string.Empty;

    public Guid? ProjectSpaceId { get; set; }

    public Guid? VirtualDesktopId { get; set; }
    /// <summary>
    /// Starts at 1.0; no range is enforced here.
    /// </summary>
    public double Confidence { get; set; } = 1.0;

    public DateTimeOffset LastSeenAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    public Guid? WindowSnapshotId { get; set; }
    public string? Note { get; set; }
}
