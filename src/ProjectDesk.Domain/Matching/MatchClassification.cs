namespace ProjectDesk.Domain.Matching;

/// <summary>
/// Members are not ordered by strength. Ambiguous sits numerically below Probable and Secure, so
/// comparing with less-than or greater-than does not rank match quality.
/// </summary>
public enum MatchClassification
{
    /// <summary>Reject — always launch fresh. No windows matched at all.</summary>
    None,

    /// <summary>
    /// Ambiguous — MULTIPLE candidates matched. Never silently auto-choose.
    /// Launch fresh and surface a blocking conflict to the user.
    /// </summary>
    Ambiguous,

    /// <summary>
    /// Probable — exactly 1 candidate but weak anchor (title-only or class-only).
    /// Reuse it, but degrade prompt visibility to Review.
    /// </summary>
    Probable,

    /// <summary>
    /// Secure — 1 candidate with strong anchor (executable path match).
    /// Reuse it. Safe for automatic restore if all other prompt gates pass.
    /// </summary>
    Secure
}
