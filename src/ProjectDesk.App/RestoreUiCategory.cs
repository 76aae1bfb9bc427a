namespace ProjectDesk.App;

/// <summary>
/// Outcome groups of the Restore tab; the declaration order is the order the groups are shown in.
/// </summary>
public enum RestoreUiCategory
{
    Success,
    SelfManaged,
    Waiting,
    Ambiguous,
    Partial,
    NeedsAction,
    Failed,
    Skipped,
}
