using ProjectDesk.Adapters.Abstractions;
using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Matching;
using ProjectDesk.Infrastructure.VirtualDesktop.Abstractions;

namespace ProjectDesk.Application.Restore;

/// <summary>
/// Outcome of matching a snapshot against the current windows.
/// </summary>
public sealed record WindowMatch(
    AdapterWindowInfo Candidate,
    IApplicationAdapter Adapter,
    double Score,
    MatchClassification Classification,
    bool CanAutoMove)
{
    /// <summary>
    /// True when this candidate stood out from any comparable peer.
    /// </summary>
    public bool UniquelyIdentified { get; init; }
}

/// <summary>
/// A raw candidate window with its computed score.
/// </summary>
public sealed record RankedCandidate(
    AdapterWindowInfo Window,
    double Score,
    Guid? DesktopId);

/// <summary>
/// Computes a reproducible confidence score (0..1) combining adapter
/// heuristics with the restore process and title evidence, and flags
/// ambiguity when the top candidates are too close.
///
/// The registered <see cref="IApplicationAdapter"/> instances are the sole
/// source of truth for application-specific matching behaviour: the
/// ProjectDesk evidence factors stay in the adapter heuristic factor so
/// nothing specific to ProjectDesk lives in this class. The matcher
/// largely defers to the adapter's score (which is trusted to be richer),
/// using the supplied snapshot only to compute the same common evidence
/// boost and ambiguity checks the previous matcher produced.
/// </summary>
public sealed class WindowMatcher
{
    /// <summary>
    /// Small, bounded bonus applied on top of the combined score when a
    /// candidate lives on the same Windows virtual desktop as the snapshot.
    /// It only nudges already-plausible candidates: it can never promote an
    /// otherwise unrelated window on a different application because the
    /// bonus requires a non-zero base score to be added.
    /// </summary>
    public const double DesktopAffinityBonus = 0.25;

    private readonly IReadOnlyList<IApplicationAdapter> _adapters;
    private readonly IVirtualDesktopService? _desktops;

    /// <summary>
    /// Per-matcher cache of the last observed desktop ID per candidate HWND.
    /// The desktop affinity bonus stays a preference, not a requirement.
    /// Populated while ranking the recovery candidates of one restore run and
    /// cleared at its start, so a raw explicit id read after a window re-parent
    /// can never be served a stale cached "allowed" id for its old desktop.
    /// </summary>
    private readonly Dictionary<nint, Guid?> _desktopCache = new();

    /// <param name="adapters">Registered adapters, evaluated in Priority order.</param>
    /// <param name="desktops">
    /// Virtual-desktop service used to compute a best-effort desktop affinity
    /// bonus. Optional: matching falls back to score-only behaviour when null
    /// or when a query fails.
    /// </param>
    public WindowMatcher(IEnumerable<IApplicationAdapter> adapters, IVirtualDesktopService? desktops = null)
    {
        // Adapters are held sorted by ascending Priority, so the fallback in RankAsync and
        // MatchAsync picks the first adapter in that order.
        _adapters = [.. adapters.OrderBy(a => a.Priority)];
        _desktops = desktops;
    }

    /// <summary>
    /// Clears the per-run desktop affinity cache. Call once at the beginning
    /// of every restore run, before any ranking, so an explicit raw ID read
    /// after a window is re-parented never consults a stale cached value.
    /// </summary>
    public void ClearDesktopCache() => _desktopCache.Clear();

    /// <summary>
    /// Full ranking of recovery candidates for a snapshot, strongest first.
    /// Shared by diagnostics and the matcher.
    /// </summary>
    /// <param name="snapshot">The restored window snapshot.</param>
    /// <param name="candidates">Current windows to evaluate.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <param name="claimedHwnds">HWNDs already restored in this run; skipped to avoid double restore.</param>
    /// <param name="expectedDesktopId">
    /// Overrides the snapshot's stored desktop as the candidate-ranking target. Used when
    /// the stored GUID proved dead after a desktop rebuild: the caller resolves the new
    /// live id by saved index and ranks against it, so the same-desktop affinity bonus and
    /// the multi-candidate tie-break still apply instead of being silently disabled.
    /// The snapshot is never mutated.
    /// </param>
    public async Task<IReadOnlyList<RankedCandidate>> RankAsync(
        WindowSnapshot snapshot,
        IEnumerable<AdapterWindowInfo> candidates,
        CancellationToken cancellationToken = default,
        ISet<nint>? claimedHwnds = null,
        Guid? expectedDesktopId = null)
    {
        // Pick the adapter that owns this snapshot so prioritised / bespoke
        // scoring applies. Fall back to the highest-priority registered
        // adapter if the snapshot's owner is not available (legacy snapshots)
        // and finally to the supplied snapshot fields.
        var adapter = _adapters.FirstOrDefault(a => a.AdapterId == snapshot.AdapterId)
            ?? _adapters.FirstOrDefault();

        if (adapter is null)
        {
            // With no adapter registered there is nothing to score against, so no candidate is
            // ranked at all.
            return Array.Empty<RankedCandidate>();
        }

        // An explicit expected desktop wins over the snapshot's stored one; when both are null no
        // desktop is queried and no affinity bonus applies.
        var expectedDesktop = expectedDesktopId ?? snapshot.WindowsDesktopGuid;
        var scored = new List<RankedCandidate>();

        // The application identity is owned by Domain, not by the
        // individual adapters. Every registered adapter must use the
        // same windows from process, executable, or initial title before
        // its bespoke scoring can apply.
        foreach (var candidate in candidates.Where(c =>
            IsSameApplication(snapshot, c)
            && adapter.CanHandle(c)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A window already claimed earlier in this run is skipped so two snapshots never
            // restore onto the same HWND.
            if (claimedHwnds?.Contains(candidate.Hwnd) == true)
            {
                continue;
            }

            ContentDescriptor? content = null;
            try
            {
                // A failed capture leaves content null, and the adapter still scores the candidate
                // without content evidence.
                content = await adapter.CaptureContentAsync(candidate, cancellationToken).ConfigureAwait(true);
            }
            catch
            {
                // Adapters may throw while capturing content; never abort a whole restore run.
            }

            var score = adapter.ScoreCandidate(snapshot, candidate, content);

            // Best-effort virtual-desktop affinity bonus. Kept deliberately bounded
            // and capped at 1.0 so it can reorder near-ties without ever outweighing
            // a strong adapter score or promoting unrelated windows.
            Guid? desktopId = null;
            if (_desktops is not null && expectedDesktop is not null)
            {
                // Desktop lookups go through the per-run cache, so each HWND is queried at most
                // once until ClearDesktopCache is called.
                desktopId = await GetDesktopCachedAsync(candidate.Hwnd, cancellationToken).ConfigureAwait(false);
                if (desktopId is { } did && did == expectedDesktop.Value && score > 0)
                {
                    // The bonus is clamped so the score stays within 0..1; for example 0.9 plus
                    // 0.25 yields 1.0, not 1.15.
                    score = Math.Min(1.0, score + DesktopAffinityBonus);
                }
            }

            scored.Add(new RankedCandidate(candidate, score, desktopId));
        }

        // Ties in score keep the candidates' input order, because OrderByDescending is a stable
        // sort.
        return scored.OrderByDescending(x => x.Score).ToArray();
    }

    /// <summary>
    /// Whether a current window belongs to the same application as a
    /// snapshot. Executable paths decide when both sides know them;
    /// otherwise the process name decides. Matching falls back to initial
    /// title only when the snapshot has neither process nor executable.
    /// </summary>
    public static bool IsSameApplication(WindowSnapshot snapshot, AdapterWindowInfo candidate) =>
        ProjectDesk.Domain.Matching.ApplicationIdentity.Same(
            snapshot.ProcessName,
            snapshot.ExecutablePath,
            candidate.ProcessName,
            candidate.ExecutablePath);

    /// <summary>
    /// Best matching window for a snapshot, or a non-auto-movable result if
    /// no candidate is ProjectDesk-generated content with sufficient confidence.
    /// </summary>
    /// <param name="snapshot">The restored window snapshot.</param>
    /// <param name="candidates">Current windows to evaluate.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <param name="claimedHwnds">HWNDs already restored in this run; skipped to avoid double restore.</param>
    /// <param name="expectedDesktopId">See <see cref="RankAsync(WindowSnapshot, IEnumerable{AdapterWindowInfo}, CancellationToken, ISet{nint}?, Guid?)"/>.</param>
    public async Task<WindowMatch> MatchAsync(
        WindowSnapshot snapshot,
        IEnumerable<AdapterWindowInfo> candidates,
        CancellationToken cancellationToken = default,
        ISet<nint>? claimedHwnds = null,
        Guid? expectedDesktopId = null)
    {
        var adapter = _adapters.FirstOrDefault(a => a.AdapterId == snapshot.AdapterId)
            ?? _adapters.FirstOrDefault();

        if (adapter is null)
        {
            // No adapter means no candidate or adapter can be reported; callers receive null
            // Candidate and Adapter with CanAutoMove false.
            return new WindowMatch(null!, null!, 0, MatchClassification.None, false);
        }

        var expectedDesktop = expectedDesktopId ?? snapshot.WindowsDesktopGuid;
        // The raw expectedDesktopId is forwarded rather than the resolved value, and RankAsync
        // repeats the same fallback to the snapshot's desktop.
        var ranked = await RankAsync(snapshot, candidates, cancellationToken, claimedHwnds, expectedDesktopId).ConfigureAwait(true);
        if (ranked.Count == 0)
        {
            // When no candidate survives filtering, the result keeps the adapter but has a null
            // Candidate and cannot auto-move.
            return new WindowMatch(null!, adapter, 0, MatchClassification.None, false);
        }

        var best = ranked[0];
        var classification = MatchScore.Classify(best.Score);
        var uniquelyIdentified = MatchScore.IsUniquelyIdentified(
            best.Score,
            ranked.Count > 1 ? ranked[1].Score : null);
        // Peers count as near the best only at score 0.5 or higher, within 0.1 of the best, and
        // from the same executable or process; for example, with a best of 0.8, a peer at 0.72
        // counts and one at 0.69 does not.
        var candidatesNearBest = ranked
            .Where(x => x.Score >= MatchScore.AmbiguousThreshold)
            .Where(x => Math.Abs(x.Score - best.Score) < MatchScore.DiscriminationDelta)
            .Where(x => string.Equals(x.Window.ExecutablePath, best.Window.ExecutablePath, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(x.Window.ProcessName, best.Window.ProcessName, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Even when the bonus is strong enough to make several candidates mutually
        // ambiguous, prefer the one on the snapshot's desktop before applying the
        // ordinal tie-break. Only candidates known to be on that desktop count.
        if (candidatesNearBest.Length > 1 && expectedDesktop is { } targetDesktopId)
        {
            // Candidates whose desktop is unknown (null) are excluded here, so only confirmed
            // same-desktop windows act as evidence.
            var sameDesktopCandidates = candidatesNearBest
                .Where(x => x.DesktopId.HasValue && x.DesktopId.Value == targetDesktopId)
                .OrderBy(x => x.Window.Hwnd)
                .ToArray();
            // Exactly one near-best candidate on the target desktop decides the match outright,
            // even if it is not the top score.
            if (sameDesktopCandidates.Length == 1)
            {
                var selected = sameDesktopCandidates[0];
                return new WindowMatch(
                    selected.Window,
                    adapter,
                    selected.Score,
                    MatchScore.Classify(selected.Score),
                    MatchScore.CanAutoMove(selected.Score, true))
                {
                    UniquelyIdentified = true
                };
            }

            if (sameDesktopCandidates.Length > 1)
            {
                // Several same-desktop candidates narrow the tie to those windows before the title
                // and ordinal tie-break runs.
                candidatesNearBest = sameDesktopCandidates;
            }
        }

        if (candidatesNearBest.Length > 1
            && candidatesNearBest.All(x => string.Equals(NormalizeTitle(x.Window.Title), NormalizeTitle(snapshot.WindowTitle), StringComparison.OrdinalIgnoreCase)))
        {
            // Three Notepad restores can create three identical windows in the
            // same process. Their title is written once before snapshot, so the
            // stable creation key cannot exist yet. Use the deterministic
            // restore ordinal only for this otherwise complete tie.
            var ordinal = TryGetOrdinal(snapshot.LogicalWindowKey);
            // The ordinal indexes the near-best list sorted by HWND, so it must be below the list
            // length; an out-of-range ordinal falls through to the generic result.
            if (ordinal is { } value && value < candidatesNearBest.Length)
            {
                // When a target desktop is known but none of the tied windows is on it, the
                // ordinal pick is refused and the result is Ambiguous and not auto-movable.
                if (expectedDesktop is not null
                    && candidatesNearBest.Count(x => x.DesktopId == expectedDesktop) == 0)
                {
                    return new WindowMatch(
                        best.Window,
                        adapter,
                        best.Score,
                        MatchClassification.Ambiguous,
                        false);
                }

                // Sorting by HWND makes the ordinal pick reproducible across calls for the same
                // set of windows.
                var selected = candidatesNearBest.OrderBy(x => x.Window.Hwnd).ToArray()[value];
                return new WindowMatch(
                    selected.Window,
                    adapter,
                    selected.Score,
                    MatchScore.Classify(selected.Score),
                    MatchScore.CanAutoMove(selected.Score, true));
            }
        }

        // A best candidate that was not uniquely identified is reported as Ambiguous, whatever its
        // raw score classification.
        return new WindowMatch(best.Window, adapter, best.Score, uniquelyIdentified ? classification : MatchClassification.Ambiguous, MatchScore.CanAutoMove(best.Score, uniquelyIdentified))
        {
            UniquelyIdentified = uniquelyIdentified
        };
    }

    /// <summary>
    /// Returns the (possibly cached) desktop ID for a window, querying once per
    /// HWND per matcher instance. A failed or unavailable query is cached as null
    /// so the same window is not re-queried repeatedly during scoring.
    /// </summary>
    private async Task<Guid?> GetDesktopCachedAsync(nint hwnd, CancellationToken cancellationToken)
    {
        // Null results are cached too, so a window whose query failed is not queried again in this
        // run.
        if (_desktopCache.TryGetValue(hwnd, out var cached))
        {
            return cached;
        }

        Guid? desktopId = null;
        if (_desktops is not null)
        {
            try
            {
                desktopId = await _desktops.GetDesktopIdForWindowAsync(hwnd, cancellationToken).ConfigureAwait(true);
            }
            catch
            {
                desktopId = null;
            }
        }

        // The cache is written even when the desktop service is absent or throws.
        _desktopCache[hwnd] = desktopId;
        return desktopId;
    }

    private static int? TryGetOrdinal(string logicalKey)
    {
        if (string.IsNullOrWhiteSpace(logicalKey))
        {
            // An empty or blank key falls back to ordinal 0, selecting the lowest HWND among tied
            // windows.
            return 0;
        }

        var parts = logicalKey.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Only keys with at least three '|'-separated parts use their last part as the ordinal;
        // anything else, including a non-numeric last part, yields 0.
        return parts.Length >= 3 && int.TryParse(parts[^1], out var ordinal) ? ordinal : 0;
    }

    private static string NormalizeTitle(string? title) => WindowTitleText.Normalize(title).ToLowerInvariant();
}
