namespace ProjectDesk.Domain.Enums;

public enum UiTheme
{
    Light,
    Dark,
    AnimatedVibrant
}

/// <summary>
/// Overall session persistence health shown in the UI.
/// Green = all receipts healthy, Yellow = some warnings, Red = incompatible/error.
/// </summary>
public enum WorkspaceHealth
{
    Healthy,       // Green
    Partial,       // Yellow — missing monitors or windows
    Incompatible   // Red — topology hash mismatch or corrupt
}

public enum RestoreExecutionPolicy
{
    /// <summary>Startup shouldn't launch things unnecessarily; only reposition what exists.</summary>
    PlacementOnly,

    /// <summary>User explicitly requested a full restore.</summary>
    ExplicitRestore
}

public enum RestoreMode
{
    Disabled,
    AskAfterLogin,
    Automatic,

    /// <summary>User explicitly requested a full restore.</summary>
    Full,

    SafeAdaptive
}

/// <summary>
/// Restore, Capture and the automatic sources all produce intents. Only IsActive on the intent
/// decides which one currently applies.
/// </summary>
public enum LayoutIntentSource
{
    /// <summary>Receipt came from a restore (user said "restore this layout").</summary>
    Restore,

    /// <summary>Receipt came from a manual capture (user curated a desktop).</summary>
    Capture,

    /// <summary>Receipt was automatically adopted from a healthy current snapshot.</summary>
    AutoAdopt,

    /// <summary>First-ever capture → initial learn (auto).</summary>
    InitialLearn,

    /// <summary>A session baseline.</summary>
    ConfirmedSession
}

/// <summary>
/// The first four states are persisted lifecycle values, and the ones after them are runtime-only.
/// If members are inserted before existing ones, the integers behind any stored values shift.
/// </summary>
public enum LayoutEntryState
{
    /// <summary>Not yet resolved. The drift challenge includes this window.</summary>
    Pending,

    /// <summary>Restore/reuse found or created the physical window; intent fulfilled.</summary>
    Fulfilled,

    /// <summary>User explicitly dismissed this window from the receipt.</summary>
    Dismissed,

    /// <summary>
    /// Window was closed and app won't auto-restart — user needs to open it.
    /// </summary>
    AwaitingUserOpen,

    /// <summary>Runtime-only: exactly one eligible window is currently visible.</summary>
    Present,

    /// <summary>Runtime-only: first missing observation; awaiting stable absence.</summary>
    MissingObserved,

    /// <summary>Runtime-only: stable absence confirmed after observation windows.</summary>
    ClosedConfirmed,

    /// <summary>Runtime-only: a targeted scan returned more than one exact candidate.</summary>
    Ambiguous,

    Restoring,
    Cancelling,
    Failed,
    LaunchQueued,
    Launching,
    Placing,
    PlacementFailed,
    LaunchFailed
}

/// <summary>
/// If these are stored as integers, new statuses must be appended, or existing rows will be read as
/// different statuses.
/// </summary>
public enum SnapshotStatus
{
    Current,

    Healthy,

    /// <summary>Prior session kept for restore-additive diff.</summary>
    Historical,

    /// <summary>Safety receipt taken before a restore begins.</summary>
    PreRestore,

    /// <summary>Capture in progress; not yet complete.</summary>
    Creating
}

/// <summary>
/// Succeeded through Cancelled are end states. The values before them are steps a window passes
/// through during a run.
/// </summary>
public enum RestoreWindowState
{
    Pending,
    MatchedExisting,
    Launching,
    WaitingForWindow,
    MovingToDesktop,
    RestoringPlacement,
    RestoringInternalState,
    Succeeded,
    Partial,
    Failed,
    Skipped,
    RequiresUserAction,
    Cancelled,
    Moved,
    Launched
}

/// <summary>
/// Unknown comes first, so default(CaptureQuality) is Unknown, not Complete.
/// </summary>
public enum CaptureQuality
{
    Unknown,
    Complete,
    Partial,
    Failed,
}

/// <summary>
/// Fine-grained origin for a PlacementVariant row.
/// </summary>
public enum PlacementOrigin
{
    /// <summary>User confirmed this exact topology while its monitors were present.</summary>
    UserObserved,

    CloseObserved,

    Migrated,

    LegacyUnscoped,

    /// <summary>Fixed layout restore placed the window without a user-observed receipt.</summary>
    AutoRestore,

    /// <summary>Monitors missing at restore time placed the window elsewhere.</summary>
    Fallback,

    RestoreDeferred,
    SafetyNetPassed
}

public enum CaptureRole
{
    Observation,

    /// <summary>App lifecycle anchor.</summary>
    Checkpoint,

    ConfirmedSession,
    ValidatedRestore,
    ManualCheckpoint,
    StableLayout
}

public enum SessionBoundaryKind
{
    /// <summary>Startup happened but no restore/capture activity confirmed it yet.</summary>
    Provisional,

    /// <summary>First restore or confirmed session event promoted the boundary.</summary>
    Confirmed,

    /// <summary>Shutdown before any confirmation — session effectively never started.</summary>
    Cancelled,

    /// <summary>App lifecycle anchor.</summary>
    Checkpoint
}
