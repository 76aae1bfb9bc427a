namespace ProjectDesk.Domain.Matching;

public static class MatchScore
{
    /// <summary>Minimum score considered a secure identification.</summary>
    public const double SecureThreshold = 0.9;

    /// <summary>Minimum score considered a probable identification.</summary>
    public const double ProbableThreshold = 0.75;

    /// <summary>Minimum score below which a candidate is not considered ambiguous.</summary>
    public const double AmbiguousThreshold = 0.5;

    /// <summary>Minimum score delta between the best and second best candidate to auto-relocate.</summary>
    public const double DiscriminationDelta = 0.1;

    /// <summary>
    /// Bands are inclusive at their lower bound: 0.9 is Secure, 0.75 is Probable, 0.5 is Ambiguous,
    /// 0.49 is None.
    /// </summary>
    public static MatchClassification Classify(double score) => score switch
    {
        >= SecureThreshold => MatchClassification.Secure,
        >= ProbableThreshold => MatchClassification.Probable,
        >= AmbiguousThreshold => MatchClassification.Ambiguous,
        _ => MatchClassification.None
    };

    public static bool IsSecure(double score) => score >= SecureThreshold;
    public static bool IsProbable(double score) => score >= ProbableThreshold;
    /// <summary>
    /// Unlike Classify's ordering this needs an upper bound, so 0.8 is not ambiguous.
    /// </summary>
    public static bool IsAmbiguous(double score) => score >= AmbiguousThreshold && score < ProbableThreshold;
    public static bool IsMatch(double score) => score >= AmbiguousThreshold;

    /// <summary>
    /// Whether ProjectDesk may automatically move a window to a Desktop. Requires a match and a uniquely
    /// identified best candidate. Never guesses on tie.
    /// </summary>
    public static bool CanAutoMove(double score, bool uniquelyIdentified)
        => uniquelyIdentified && IsMatch(score);

    /// <summary>
    /// Returns true when the best candidate score is meaningfully higher than the runner-up.
    /// </summary>
    public static bool IsUniquelyIdentified(double best, double? runnerUp)
        => IsMatch(best) && (runnerUp is null || best - runnerUp.Value >= DiscriminationDelta);
}
