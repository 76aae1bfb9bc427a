using ProjectDesk.Adapters.Abstractions;
using ProjectDesk.Domain.Enums;

namespace ProjectDesk.Application.Restore;

public readonly record struct LayoutAuditReport(
    int Verified,
    int Missing,
    int Misplaced,
    int Unresolved,
    int Skipped,
    int Changed)
{
    /// <summary>Janelas de fato lançadas pelo próprio app nesta passagem.</summary>
    public int Placed { get; init; }

    /// <summary>
    /// Unresolved is not counted here, since it cannot be repositioned without user assignment.
    /// </summary>
    public int NeedsPlacement => Missing + Misplaced;
}

// Uma linha do relatório de pendências.
public sealed record LayoutPendingRow(
    Guid EntryId,
    Guid WindowSnapshotId,
    string SpaceName,
    string AdapterId,
    string? LogicalWindowKey,
    string? WindowTitle,
    LayoutEntryState State,
    DateTimeOffset ArmedAt,
    string Note);
