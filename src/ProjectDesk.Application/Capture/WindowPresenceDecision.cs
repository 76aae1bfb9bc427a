using ProjectDesk.Domain.Enums;

namespace ProjectDesk.Application.Capture;

/// <summary>Pure decision rules for layout entry presence over many captures.</summary>
public static class WindowPresenceDecision
{
    /// <summary>
    /// A missing window moves queued, launching and placed members to Unmatched. A member that is
    /// still Placing keeps that state, and all other states are unchanged.
    /// </summary>
    public static LayoutEntryState OnMissing(LayoutEntryState current) => current switch
    {
        LayoutEntryState.LaunchQueued or LayoutEntryState.Launching or LayoutEntryState.Fulfilled =>
            LayoutEntryState.MissingObserved,
        LayoutEntryState.Placing => LayoutEntryState.Placing,
        _ => current
    };

    /// <summary>
    /// The window came back: queued, placing, unmatched and closed members are Placed again.
    /// All other states are left untouched.
    /// </summary>
    public static LayoutEntryState OnReappear(LayoutEntryState current) => current switch
    {
        LayoutEntryState.LaunchQueued or LayoutEntryState.Placing or LayoutEntryState.MissingObserved
            or LayoutEntryState.ClosedConfirmed => LayoutEntryState.Fulfilled,
        _ => current
    };

    /// <summary>
    /// True when an Unmatched member has been missing for at least the threshold and should be confirmed Closed.
    /// </summary>
    public static bool ShouldConfirmClosed(
        LayoutEntryState current,
        DateTimeOffset now,
        DateTimeOffset? missingSince,
        TimeSpan threshold) => current == LayoutEntryState.MissingObserved
        && missingSince.HasValue
        && now - missingSince.Value >= threshold;

    public static LayoutEntryState ConfirmClosed() => LayoutEntryState.ClosedConfirmed;

    /// <summary>
    /// Only PlacementFailed counts; a failed launch is not a placement failure.
    /// </summary>
    public static bool IsPlacementFailure(LayoutEntryState state) => state == LayoutEntryState.PlacementFailed;

    /// <summary>True unless the member's launch failed or its window is confirmed closed.</summary>
    public static bool IsActiveSessionMember(LayoutEntryState state) =>
        state is not LayoutEntryState.ClosedConfirmed
            and not LayoutEntryState.LaunchFailed;
}
