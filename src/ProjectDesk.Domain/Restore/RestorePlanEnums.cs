/*
 * Defines a restore plan's vocabularies: the action planned per window, the alerts a plan can
 * raise, and the stages a restore reports.
 */
using ProjectDesk.Domain.Enums;

namespace ProjectDesk.Domain.Restore;

/// <summary>
/// Members take implicit values from zero, so inserting one shifts every later integer.
/// </summary>
public enum PlannedActionKind
{
    ReuseExisting,
    Move,
    Resize,
    SetWindowState,
    Launch,
    OpenPathOrUrl,
    CreateDesktop,
    WaitForWindow,
    RequireUserAction,
    Ignore
}

public enum PlanAlertKind
{
    AmbiguousMatch,
    MissingMonitor,
    MissingDesktop,
    MissingExecutable,
    NoLaunchRule,
    PossibleDuplicate,
    ElevatedOrInaccessible,
    AdapterUnavailable,
    LaunchFailed,
    WeakMatch
}

public enum RestoreProgressStage
{
    Starting,
    ReconcilingDesktops,
    RestoringWindow,
    ActivatingLayout,
    Finishing,
    Cancelled,
    Failed,
    Completed
}
