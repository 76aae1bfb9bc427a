using System;
using System.IO;

namespace ProjectDesk.Adapters.Abstractions;

/// <summary>
/// Normalização e comparação de caminhos de executável / diretório de trabalho.
/// </summary>
public static class PathNormalization
{
    /// <summary>
    /// Returns null for null, blank, or input that is only slashes; "C:\Work\" becomes "C:\Work",
    /// while a drive root such as "C:\" stays as it is.
    /// Relative paths are never expanded, only rooted ones.
    /// </summary>
    public static string? Normalize(string? path, bool expandFullPath = true)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        var value = TrimTrailingSeparators(path.Trim());
        if (value.Length == 0)
            return null;

        if (expandFullPath)
        {
            try
            {
                // GetFullPath also resolves "." and ".." segments, so "C:\a\..\b" and "C:\b"
                // compare equal.
                if (Path.IsPathRooted(value))
                    value = TrimTrailingSeparators(Path.GetFullPath(value));
            }
            catch
            {
                // mantém valor original quando o path é inválido
            }
        }

        return value;
    }

    /// <summary>
    /// A drive root keeps its separator: "C:\" trimmed to "C:" would name the drive's current
    /// directory instead.
    /// </summary>
    private static string TrimTrailingSeparators(string value)
    {
        var trimmed = value.TrimEnd('\\', '/');
        return trimmed.EndsWith(':') && trimmed.Length < value.Length ? value[..(trimmed.Length + 1)] : trimmed;
    }

    public static bool SamePath(string? first, string? second, bool expandFullPath = true)
    {
        var a = Normalize(first, expandFullPath);
        var b = Normalize(second, expandFullPath);
        // Two null or blank paths are never the same path; comparison ignores case.
        return a is not null && b is not null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    public static string? FileName(string? path)
    {
        // Trailing slashes are removed first, so "C:\Tools\" yields "Tools" instead of an empty
        // name.
        var normalized = Normalize(path, expandFullPath: false);
        if (normalized is null)
            return null;

        try
        {
            return Path.GetFileName(normalized);
        }
        catch
        {
            return normalized;
        }
    }
}
