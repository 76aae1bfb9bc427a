using System.Text.RegularExpressions;

namespace ProjectDesk.Domain.Matching;

public static partial class WindowTitleText
{
    /// <summary>
    /// A full title match alone, 0.85, is above Probable but below Secure.
    /// </summary>
    public const double FullMatchScore = 0.85;
    public const double SubjectMatchScore = 0.55;
    public const double ContainmentScore = 0.6;

    /// <summary>
    /// Minimum subject length in characters before containment is trusted. Shorter titles,
    /// such as the web app <c>Settings</c> versus <c>Settings - Microsoft Azure</c>, are too
    /// ambiguous and must stay below the auto-move threshold.
    /// </summary>
    private const int MinimumSubjectLength = 6;

    /// <summary>Normalizes only obviously volatile activation markers; otherwise preserves identity.</summary>
    public static string Normalize(string? title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return string.Empty;
        }

        // Leading markers such as "*", "●" or "(3)" are removed only at the start, so "(2) Inbox"
        // and "Inbox" normalize equal.
        var stripped = VolatileMarkers().Replace(title.Trim(), " ");
        return string.Join(' ', stripped.Split(null as char[], StringSplitOptions.RemoveEmptyEntries));
    }

    public static bool Same(string? left, string? right)
    {
        var expected = Normalize(left);
        // An empty normalized left title never matches, even against another empty title.
        return expected.Length > 0 && string.Equals(expected, Normalize(right), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The portion of a title before the first segment separator, or the whole title
    /// when the application uses no separator. <c> — Microsoft Azure</c> is stripped from
    /// <c>Settings — Microsoft Azure</c>, while <c>Settings</c> keeps its entire title.
    /// </summary>
    public static string Subject(string? title)
    {
        var normalized = Normalize(title);
        if (normalized.Length == 0)
        {
            return string.Empty;
        }

        // A separator counts only with whitespace on both sides, so hyphens inside words such as
        // "e-mail" do not cut the subject.
        var separator = SegmentSeparator().Match(normalized);
        return separator.Success
            ? normalized[..separator.Index].TrimEnd()
            : normalized;
    }

    public static bool SameSubject(string? left, string? right)
    {
        var subjectLeft = Subject(left);
        // Only the left subject is length-checked; equality then implies the right one has the
        // same length.
        return subjectLeft.Length >= MinimumSubjectLength
               && string.Equals(subjectLeft, Subject(right), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Falls back from full match to shared subject to containment, each a lower score; 0 when
    /// nothing applies.
    /// </summary>
    public static double Score(string? expected, string? actual)
    {
        if (Same(expected, actual))
        {
            return FullMatchScore;
        }

        if (SameSubject(expected, actual))
        {
            return SubjectMatchScore;
        }

        var normalizedExpected = Normalize(expected);
        var normalizedActual = Normalize(actual);
        if (normalizedExpected.Length == 0 || normalizedActual.Length == 0)
        {
            return 0;
        }

        // Containment in either direction counts only when the contained title is long enough,
        // so short pages such as "Settings" do not match other titles of the same web app.
        return normalizedExpected.Length >= MinimumSubjectLength
               && normalizedActual.Contains(normalizedExpected, StringComparison.OrdinalIgnoreCase)
               || normalizedActual.Length >= MinimumSubjectLength
               && normalizedExpected.Contains(normalizedActual, StringComparison.OrdinalIgnoreCase)
            ? ContainmentScore
            : 0;
    }

    /// <summary>
    /// Repeated marker groups are consumed in one pass, e.g. "● (2) Report" becomes "Report".
    /// </summary>
    [GeneratedRegex(@"^(?:\s*(?:[*●•◆▲]|\(\d+\)))+\s*", RegexOptions.CultureInvariant)]
    private static partial Regex VolatileMarkers();

    [GeneratedRegex(@"\s+[-—–|]\s+", RegexOptions.CultureInvariant)]
    private static partial Regex SegmentSeparator();
}
