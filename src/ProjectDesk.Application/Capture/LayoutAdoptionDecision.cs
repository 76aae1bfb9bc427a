using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Enums;

namespace ProjectDesk.Application.Capture;

/// <summary>
/// Canonical state-based auto-adoption rules. The 75% healthy-baseline floor is named explicitly here
/// instead of being inlined. Extracted as pure statics so the rules are unit-tested without the desktop
/// process.
/// </summary>
public static class LayoutAdoptionDecision
{
    /// <summary>A replacement healthy baseline must have at least this fraction of the previous windows.</summary>
    public const double HealthyBaselineFloorRatio = 0.75;

    /// <summary>True once the desktop has been input-idle for at least <paramref name="stabilitySeconds"/>.</summary>
    public static bool IsStable(DateTimeOffset now, DateTimeOffset lastActivityUtc, int stabilitySeconds)
        => now - lastActivityUtc >= TimeSpan.FromSeconds(Math.Max(1, stabilitySeconds));

    /// <summary>
    /// Pending entries to carry across an automatic adoption. Always non-blocking: a pending (not yet
    /// operated) restore can never hold a changed desired state hostage — on an established layout it is
    /// carried to the new baseline; on the first adoption the armed pending already forms that layout. The
    /// stale threshold is retained for diagnostics only and does not block adoption.
    /// </summary>
    public static bool TryGetCarryPending(DateTimeOffset now, IEnumerable<LayoutIntentEntry> entries,
        double stalePendingHours, out IReadOnlyList<LayoutIntentEntry> carryPending, out bool blockedByFreshPending)
    {
        // Parameters are kept in the signature but unused, so callers keep a stable API while
        // staleness no longer gates anything.
        _ = now;
        _ = stalePendingHours; // threshold kept for diagnostics; does not block adoption.
        // Every unfinished state is carried; Fulfilled and Armed entries are handled separately by
        // MissingFulfilledToPending.
        carryPending = entries.Where(e => e.State is LayoutEntryState.Pending or LayoutEntryState.Restoring
            or LayoutEntryState.Cancelling or LayoutEntryState.Ambiguous or LayoutEntryState.Failed
            or LayoutEntryState.MissingObserved or LayoutEntryState.PlacementFailed).ToArray();
        // Always false and the method always returns true, so the caller's block branch never
        // triggers.
        blockedByFreshPending = false;
        return true;
    }

    /// <summary>
    /// Deactivation-apply safety: armed entries whose target is no longer live flip back to Pending (never
    /// dropped), so an area the user deliberately deactivated can be looked up and reactivated by window
    /// name. One row per logical window (the newest by <c>ArmedAt</c>) keeps at most one row per lookup key.
    /// </summary>
    public static IReadOnlyList<LayoutIntentEntry> MissingFulfilledToPending(
        IEnumerable<LayoutIntentEntry> previousEntries, IReadOnlySet<string> liveLogicalKeys)
        => previousEntries
            .Where(e => e.State is LayoutEntryState.Fulfilled)
            .Where(e => !string.IsNullOrWhiteSpace(e.LogicalWindowKey))
            .Where(e => !liveLogicalKeys.Contains(e.LogicalWindowKey))
            .GroupBy(e => e.LogicalWindowKey, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(x => x.ArmedAt).First())
            .ToArray();

    /// <summary>
    /// A newly-learned state may replace the protected baseline only when it is at least
    /// <see cref="HealthyBaselineFloorRatio"/> (75%) of the current baseline's manageable windows. This stops
    /// a tiny transient capture (e.g. a single tool window left open after a session close) from erasing a
    /// full operator baseline. The very first healthy capture (no previous baseline) is always accepted.
    /// </summary>
    public static bool CanReplaceHealthyBaseline(int previousHealthyWindowCount, int newWindowCount)
    {
        // Zero or negative counts mean no baseline, so any capture is accepted, even an empty one.
        if (previousHealthyWindowCount <= 0)
            return true; // no baseline yet — the first healthy state becomes it
        if (newWindowCount <= 0)
            return false; // an empty capture never replaces a populated baseline
        // Rounds up, so e.g. a previous count of 10 needs at least 8 new windows (7.5 → 8), and 3
        // needs 3 (2.25 → 3).
        var minimum = (int)Math.Ceiling(previousHealthyWindowCount * HealthyBaselineFloorRatio);
        return newWindowCount >= minimum;
    }

    /// <summary>
    /// Whether an opt-in initial learn may create the FIRST ACTIVE layout from a stable capture. Requires no
    /// active layout AND at least one manageable window — a degraded or broken-enumeration snapshot is never
    /// adopted (an empty/toy capture must not become the operator's layout). After adoption the active layout
    /// actuates again through the stability-gated <see cref="LayoutAdoptionPolicy"/>.
    /// </summary>
    public static bool CanCreateInitialLayout(bool hasActiveLayout, int manageableWindowCount)
        => !hasActiveLayout && manageableWindowCount > 0;
}
