using ProjectDesk.Domain.Enums;

namespace ProjectDesk.Domain.Entities;

/// <summary>
/// Records a session time boundary.
/// </summary>
public sealed class SessionBoundary
{
    public Guid Id { get; set; }

    public SessionBoundaryKind Kind { get; set; }

    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// ConfirmedAt and ConsumedAt stay null until those steps happen. A Provisional boundary has no
    /// confirmation time yet.
    /// </summary>
    public DateTimeOffset? ConfirmedAt { get; set; }
    public DateTimeOffset? ConsumedAt { get; set; }

    /// <summary>
    /// FK to the session snapshot captured at this boundary event.
    /// </summary>
    public Guid? SnapshotId { get; set; }

    /// <summary>Why this boundary was created (diagnostics only).</summary>
    public string? Reason { get; set; }

    /// <summary>Windows build at the time of this boundary.</summary>
    public string? WindowsBuild { get; set; }
}
