/*
 * Builds text keys for saved windows, with one format per application kind, and joins the parts
 * with '|'. Paths are trimmed, stripped of trailing separators and lowercased, so differently
 * written forms of one path give the same key. Each builder throws on blank required text or a
 * negative index before building anything.
 */
namespace ProjectDesk.Domain.Matching;

public static class LogicalWindowKey
{
    public static string ForCursor(string workspacePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workspacePath);
        return $"cursor|{NormalizePath(workspacePath)}";
    }

    public static string ForWord(string documentPath, int windowIndex)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(documentPath);
        ArgumentOutOfRangeException.ThrowIfNegative(windowIndex);
        return $"word|{NormalizePath(documentPath)}|{windowIndex}";
    }

    public static string ForChromium(string browser, string profile, string logicalBrowserWindowId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(browser);
        ArgumentException.ThrowIfNullOrWhiteSpace(profile);
        ArgumentException.ThrowIfNullOrWhiteSpace(logicalBrowserWindowId);
        // Only the browser name is lowercased, so profiles "Default" and "default" give different
        // keys. Unlike the other keys, this one has no fixed tag, and the browser name comes
        // first.
        return $"{browser.Trim().ToLowerInvariant()}|{profile.Trim()}|{logicalBrowserWindowId.Trim()}";
    }

    public static string ForExplorer(string folderPath, int logicalIndex)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folderPath);
        ArgumentOutOfRangeException.ThrowIfNegative(logicalIndex);
        return $"explorer|{NormalizePath(folderPath)}|{logicalIndex}";
    }

    public static string ForGeneric(string executablePath, string? windowClass, string? windowTitle, int ordinal)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        ArgumentOutOfRangeException.ThrowIfNegative(ordinal);

        var normalizedPath = NormalizePath(executablePath);
        var normalizedClass = NormalizeToken(windowClass);
        var normalizedTitle = NormalizeTitle(windowTitle);

        return $"generic|{normalizedPath}|{normalizedClass}|{normalizedTitle}|{ordinal}";
    }

    /// <summary>
    /// Example: "  C:\Docs\ " is trimmed to "C:\Docs\", loses its trailing separator to become
    /// "C:\Docs", and ends as "c:\docs".
    /// </summary>
    private static string NormalizePath(string path) => path.Trim().TrimEnd('\\', '/').ToLowerInvariant();

    private static string NormalizeToken(string? value) => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();

    private static string NormalizeTitle(string? title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return string.Empty;
        }

        // The title is lowercased and its whitespace runs collapse to single spaces, so "  My
        // Report " becomes "my report". A null or blank title gives an empty segment, leaving "||"
        // before the ordinal.
        return string.Join(' ', title.Trim().ToLowerInvariant()
            .Split(null as char[], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }
}
