/*
 * Summarizes a restore run from its per-window outcomes. FromWindowResults reads the input once,
 * counts outcomes into four buckets, picks one overall status through ClassifyOverall, and keeps
 * the list in Windows. A window counts as restored when matched existing or succeeded, and as
 * skipped when skipped or cancelled. Other states, such as Pending, Moved, Launched or
 * RequiresUserAction, add only to TotalWindows.
 */
using ProjectDesk.Domain.Enums;

namespace ProjectDesk.Domain.Results;

public sealed class RestoreResult
{
    public Guid RestoreRunId { get; init; }
    public Guid SnapshotId { get; init; }
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset? FinishedAt { get; init; }
    public RestoreWindowState OverallStatus { get; init; }
    public int TotalWindows { get; init; }
    public int RestoredWindows { get; init; }
    public int PartialWindows { get; init; }
    public int FailedWindows { get; init; }
    public int SkippedWindows { get; init; }
    public string? Message { get; init; }
    public IReadOnlyList<WindowRestoreResult> Windows { get; init; } = [];

    /// <summary>
    /// Builds an aggregate result from per-item outcomes using the domain aggregation rules.
    /// </summary>
    public static RestoreResult FromWindowResults(
        Guid restoreRunId,
        Guid snapshotId,
        DateTimeOffset startedAt,
        DateTimeOffset? finishedAt,
        IEnumerable<WindowRestoreResult> windows,
        string? message = null)
    {
        // The sequence is enumerated once here, so the counts and the classification all see the
        // same items even if the source is lazy.
        var list = windows.ToList();

        var restored = list.Count(w => w.Status is RestoreWindowState.MatchedExisting or RestoreWindowState.Succeeded);
        var partial = list.Count(w => w.Status == RestoreWindowState.Partial);
        var failed = list.Count(w => w.Status == RestoreWindowState.Failed);
        var skipped = list.Count(w => w.Status is RestoreWindowState.Skipped or RestoreWindowState.Cancelled);

        var overall = ClassifyOverall(list, message);

        return new RestoreResult
        {
            RestoreRunId = restoreRunId,
            SnapshotId = snapshotId,
            StartedAt = startedAt,
            FinishedAt = finishedAt,
            OverallStatus = overall,
            TotalWindows = list.Count,
            RestoredWindows = restored,
            PartialWindows = partial,
            FailedWindows = failed,
            SkippedWindows = skipped,
            Message = message,
            Windows = list
        };
    }

    /// <summary>
    /// Applies the aggregation rules: any Cancelled -> Cancelled; empty -> Succeeded;
    /// any RequiresUserAction -> RequiresUserAction; all restored-or-skipped -> Succeeded;
    /// all Failed -> Failed; any Partial/Moved/Launched mix -> Partial; remaining unfinished
    /// states -> Pending; otherwise Succeeded.
    /// </summary>
    private static RestoreWindowState ClassifyOverall(IReadOnlyList<WindowRestoreResult> windows, string? message)
    {
        // Cancellation outranks everything. It applies if any window was cancelled or if the
        // message contains "cancel" in any case, so "Cancelled by user" with every window
        // succeeded still gives Cancelled.
        if (windows.Any(w => w.Status == RestoreWindowState.Cancelled)
            || (message is not null && message.Contains("cancel", StringComparison.OrdinalIgnoreCase)))
        {
            return RestoreWindowState.Cancelled;
        }

        // With no windows, reaching this point means the message has no "cancel", so the result is
        // Succeeded whatever the message says.
        if (windows.Count == 0)
        {
            // A restore with no window results could still explain why it could not proceed.
            return string.IsNullOrWhiteSpace(message)
                ? RestoreWindowState.Succeeded
                : message.Contains("cancel", StringComparison.OrdinalIgnoreCase)
                    ? RestoreWindowState.Cancelled
                    : RestoreWindowState.Succeeded;
        }

        // A window needing user action outranks failures and partial states: one
        // RequiresUserAction among nine Failed gives RequiresUserAction.
        if (windows.Any(w => w.Status == RestoreWindowState.RequiresUserAction))
        {
            return RestoreWindowState.RequiresUserAction;
        }

        // Skipped windows count as success here, so three Skipped and one Succeeded give
        // Succeeded.
        if (windows.All(w => w.Status is RestoreWindowState.MatchedExisting or RestoreWindowState.Succeeded or RestoreWindowState.Skipped))
        {
            return RestoreWindowState.Succeeded;
        }

        // Only a uniform failure gives Failed; one Failed plus one Succeeded falls through.
        if (windows.All(w => w.Status == RestoreWindowState.Failed))
        {
            return RestoreWindowState.Failed;
        }

        // Any Partial, Moved or Launched among the rest gives Partial, as with Failed plus
        // Launched. Failed plus Skipped has none of these, so the final check turns it into
        // Pending.
        if (windows.Any(w => w.Status is RestoreWindowState.Partial or RestoreWindowState.Moved or RestoreWindowState.Launched))
        {
            return RestoreWindowState.Partial;
        }

        // Mixed terminal states (e.g. failed + skipped, or pending remainders) resolve conservatively.
        return windows.Any(w => w.Status is RestoreWindowState.Pending or RestoreWindowState.Failed or
                         RestoreWindowState.RequiresUserAction or RestoreWindowState.Partial or
                         RestoreWindowState.Launched or RestoreWindowState.Moved)
            ? RestoreWindowState.Pending
            : RestoreWindowState.Succeeded;
    }
}

/// <summary>
/// Holds one saved window's outcome. FromWindowResults reads only its Status, and the nullable
/// MatchScore and MatchedHwnd are not used here.
/// </summary>
public sealed class WindowRestoreResult
{
    public Guid WindowSnapshotId { get; init; }
    public string LogicalWindowKey { get; init; } = string.Empty;
    public string AdapterId { get; init; } = string.Empty;
    public string ProjectName { get; init; } = string.Empty;
    public string ProgramName { get; init; } = string.Empty;
    public RestoreWindowState Status { get; init; }
    public double? MatchScore { get; init; }
    public long? MatchedHwnd { get; init; }
    public string? Message { get; init; }
}
