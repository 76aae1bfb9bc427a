/*
 * Decides whether a window is excluded from capture by comparing its process or executable file
 * name, window class and title against three lists from settings. At construction the lists are
 * trimmed, stripped of blanks and deduplicated case-insensitively, and process entries lose a
 * trailing .exe. ShouldSkip stops at the first hit, checking processes, then classes, then title
 * substrings. ParseList and FormatList convert between the settings text and item lists.
 */
using ProjectDesk.Application.Settings;

namespace ProjectDesk.Application.Capture;

/// <summary>
/// Lets the user exclude applications, window classes or titles from capture
/// (for example messengers or password managers). Excluded windows are not
/// recorded nor saved in snapshots.
/// </summary>
public sealed class CapturePrivacyFilter
{
    /// <summary>
    /// Stems without .exe, compared whole against the stems of both processName and executablePath.
    /// </summary>
    private readonly string[] _processes;
    private readonly string[] _classes;
    private readonly string[] _titleContains;

    public CapturePrivacyFilter(
        IEnumerable<string> processes,
        IEnumerable<string> classes,
        IEnumerable<string> titleContains)
    {
        _processes = NormalizeList(processes, stripExe: true);
        _classes = NormalizeList(classes);
        _titleContains = NormalizeList(titleContains);
    }

    public static CapturePrivacyFilter FromSettings(AppSettings settings) =>
        new(settings.CaptureExcludeProcesses, settings.CaptureExcludeWindowClasses, settings.CaptureExcludeTitleContains);

    /// <summary>
    /// Matching is case-insensitive: processes and classes need an exact match and titles only a
    /// substring. For example, the entry notepad skips a window whose path ends in notepad.exe.
    /// </summary>
    public bool ShouldSkip(string? processName, string? executablePath, string? title, string? className)
    {
        if (_processes.Length > 0)
        {
            var exeName = FileNameStem(processName);
            var pathName = FileNameStem(executablePath);
            foreach (var exclude in _processes)
            {
                if (TokenMatches(exeName, exclude) || TokenMatches(pathName, exclude))
                    return true;
            }
        }

        // Blank classes and titles never match, so a window with no title cannot be excluded by
        // title.
        if (_classes.Length > 0 && !string.IsNullOrWhiteSpace(className))
        {
            foreach (var exclude in _classes)
            {
                if (className.Equals(exclude, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }

        if (_titleContains.Length > 0 && !string.IsNullOrWhiteSpace(title))
        {
            foreach (var exclude in _titleContains)
            {
                if (title.Contains(exclude, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }

        return false;
    }

    /// <summary>Splits a multiline list from settings into non-empty items.</summary>
    public static IReadOnlyList<string> ParseList(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return Array.Empty<string>();
        // Newlines, commas and semicolons all separate items: "a.exe; b" followed by a line
        // "A.EXE" gives a.exe and b, because Distinct keeps the first of two case-only duplicates.
        return text
            .Split(new[] { '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Joins with newlines, which ParseList splits again, so a round trip keeps the non-blank items
    /// apart from trimming and case-insensitive deduplication.
    /// </summary>
    public static string FormatList(IEnumerable<string>? items) =>
        string.Join(Environment.NewLine, (items ?? Array.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// Matches nothing, since every check requires a non-empty list.
    /// </summary>
    public static CapturePrivacyFilter Empty { get; } = new(Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());

    /// <summary>
    /// For process lists a trailing ".exe" is stripped so "notepad.exe" and "notepad" in settings
    /// match the same stems; classes and titles are kept whole.
    /// </summary>
    private static string[] NormalizeList(IEnumerable<string> items, bool stripExe = false) =>
        (items ?? Array.Empty<string>())
        .Select(s => s.Trim())
        .Where(s => s.Length > 0)
        .Select(s => stripExe && s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? s[..^4] : s)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    /// <summary>
    /// Returns the file name without a trailing .exe, or null for blank input.
    /// </summary>
    private static string? FileNameStem(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        try
        {
            var name = Path.GetFileName(value);
            return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
        }
        catch
        {
            // If Path.GetFileName throws, the trimmed raw value is compared instead.
            return value.Trim();
        }
    }

    /// <summary>
    /// A null or blank candidate never matches, even against an entry.
    /// </summary>
    private static bool TokenMatches(string? candidate, string exclude) =>
        !string.IsNullOrWhiteSpace(candidate) && candidate.Equals(exclude, StringComparison.OrdinalIgnoreCase);
}
