/*
 * Reports one restore step: a stage, Current of Total, and an optional title and message.
 */
namespace ProjectDesk.Domain.Restore;

public sealed record RestoreProgress(
    RestoreProgressStage Stage,
    int Current,
    int Total,
    string? WindowTitle = null,
    string? Message = null,
    bool VirtualDesktopSafeMode = false);
