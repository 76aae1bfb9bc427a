/*
 * Decides whether two process-name and executable-path pairs may belong to the same application. A
 * side with neither value is treated as compatible with anything.
 */
namespace ProjectDesk.Domain.Matching;

public static class ApplicationIdentity
{
    public static bool Same(
        string? processName,
        string? executablePath,
        string? otherProcessName,
        string? otherExecutablePath)
    {
        // Trailing slashes are cut first, so C:\App\ and C:\App compare equal. SameValue then
        // trims whitespace and ignores case, and it never matches when the first value is blank.
        var sameExecutable = SameValue(TrimTrailingSeparators(executablePath), TrimTrailingSeparators(otherExecutablePath));
        var sameProcess = SameValue(processName, otherProcessName);

        // If either side lacks both values, the pairs count as a match: Same(null, null, "word",
        // x) is true. Otherwise one equal field is enough, so different paths with process names
        // "Code" and " code " still match.
        return sameExecutable || sameProcess || !HasIdentity(processName, executablePath)
               || !HasIdentity(otherProcessName, otherExecutablePath);
    }

    public static bool HasIdentity(string? processName, string? executablePath)
        => !string.IsNullOrWhiteSpace(processName) || !string.IsNullOrWhiteSpace(executablePath);

    private static bool SameValue(string? first, string? second)
        => !string.IsNullOrWhiteSpace(first)
            && string.Equals(first.Trim(), second?.Trim(), StringComparison.OrdinalIgnoreCase);

    private static string? TrimTrailingSeparators(string? path) => path?.TrimEnd('\\', '/');
}
