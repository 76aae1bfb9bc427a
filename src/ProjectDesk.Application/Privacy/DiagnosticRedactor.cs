using System.Text.RegularExpressions;

namespace ProjectDesk.Application.Privacy;

/// <summary>
/// Redacts sensitive substrings from diagnostic report lines deterministically:
/// URLs, drive-letter paths and UNC paths are replaced by placeholders.
/// </summary>
public static partial class DiagnosticRedactor
{
    /// <summary>Returns text with sensitive substrings redacted.</summary>
    public static string Redact(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var value = text;
        // URLs are replaced first, so a path-like part inside a URL is consumed as part of
        // "[url]".
        value = UrlRegex().Replace(value, "[url]");
        // Drive paths are replaced before UNC paths; each match stops at whitespace or a quote
        // character.
        value = WindowsPathRegex().Replace(value, "[path]");
        value = UncPathRegex().Replace(value, "[unc]");
        return value;
    }

    /// <summary>
    /// Returns a redacted title for diagnostics: short titles are hidden entirely,
    /// longer ones keep only a short prefix.
    /// </summary>
    public static string RedactTitle(string? title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return string.Empty;
        }

        // Titles of 24 characters or fewer are hidden entirely; longer titles keep only their
        // first 8 characters.
        return title.Length <= 24
            ? "[título]"
            : title[..8] + "…[redigido]";
    }

    [GeneratedRegex(@"https?://[^\s""']+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UrlRegex();

    [GeneratedRegex(@"[A-Za-z]:\\[^\s""']+", RegexOptions.CultureInvariant)]
    private static partial Regex WindowsPathRegex();

    [GeneratedRegex(@"\\\\[^\s""']+", RegexOptions.CultureInvariant)]
    private static partial Regex UncPathRegex();
}
