using ProjectDesk.Domain.Enums;

namespace ProjectDesk.Domain.Entities;

/// <summary>
/// One receipt window's intent state. Mutable lifecycle:
/// Pending → Fulfilled (when the drift challenge restores/reuses it)
///          → Dismissed (when the user explicitly hides it from the receipt)
/// </summary>
public sealed class LayoutIntentEntry
{
    public Guid Id { get; set; }
    public Guid LayoutIntentId { get; set; }

    /// <summary>FK to the WindowSnapshot row (receipt evidence, unchanged).</summary>
    public Guid WindowSnapshotId { get; set; }

    /// <summary>FK to ProjectSpace.</summary>
    public Guid ProjectSpaceId { get; set; }

    /// <summary>
    /// New entries start Pending. The enum also holds runtime-only states such as Present and
    /// Ambiguous, so this field can carry more than the three states in the summary.
    /// </summary>
    public LayoutEntryState State { get; set; } = LayoutEntryState.Pending;
    public DateTimeOffset ArmedAt { get; set; }

    /// <summary>Set when the intent resolves (Fulfilled or Dismissed).</summary>
    public DateTimeOffset? ResolvedAt { get; set; }

    /// <summary>
    /// HWND of the window that fulfilled this intent (reuse or restore result).
    /// NOT guaranteed unique — "duplicate windows of the same app" and
    /// "HWND recycled by a new process" are legitimate adversarial cases.
    /// </summary>
    public long? MatchedHwnd { get; set; }

    public string? Note { get; set; }
    /// <summary>
    /// Key and adapter default to empty strings, not null, so an unset entry reads as an empty key.
    /// </summary>
    public string LogicalWindowKey { get; set; } = string.Empty;
    public string AdapterId { get; set; } = string.Empty;
}
