using System;
using System.IO;

namespace ProjectDesk.Adapters.Abstractions;

/// <summary>
/// Identificação de janelas do próprio WorkspaceRestore / ProjectDesk e ruído conhecido do Windows.
/// </summary>
public static class ProjectDeskWindow
{
    /// <summary>
    /// True when either the process name or the executable path contains the app's own name,
    /// case-insensitively; null or blank inputs never match.
    /// </summary>
    public static bool IsSelf(string? processName, string? executablePath)
        => ContainsSelfToken(processName) || ContainsSelfToken(executablePath);

    /// <summary>
    /// Overlay de salvamento criado pela UI (processo ProjectDesk, título próprio).
    /// Principal é excluído via <see cref="IsSelf" />; o overlay só entra se excluído por título.
    /// </summary>
    public static bool IsSelfOverlay(string? title)
        => string.Equals(title, "WorkspaceRestore Overlay", StringComparison.Ordinal);

    /// <summary>
    /// Janela principal do app (processo ProjectDesk, não é overlay).
    /// </summary>
    public static bool IsSelfMainWindow(string? processName, string? executablePath, string? title)
        => IsSelf(processName, executablePath) && !IsSelfOverlay(title);

    /// <summary>
    /// Adapters que aguardam ou recolocam a janela lançada — excluem a janela principal do app como candidata.
    /// </summary>
    public static bool IsSelfLaunchingAdapter(string? adapterId)
    {
        // Null adapter id yields null, which matches none of the patterns, so the method returns
        // false.
        var id = adapterId?.ToLowerInvariant();
        return id is "chromium" or "chrome" or "edge" or "cursor";
    }

    /// <summary>
    /// Instâncias em branco para Chrome/Edge/Cursor: janelas ChatGPT nunca são candidatas desses perfis.
    /// </summary>
    public static bool IsBlankInstanceApp(string? processName, string? executablePath)
        => ContainsToken(processName, "chatgpt")
           || ContainsToken(executablePath, "chatgpt");

    /// <summary>
    /// Janelas de ruído do Windows que entram brevemente na enumeração (HWND temporários).
    /// Não aplica ao próprio WorkspaceRestore — use <see cref="IsSelf" />.
    /// </summary>
    public static bool IsLayoutNoise(
        string? processName,
        string? executablePath,
        string? title = null,
        string? className = null)
    {
        // The executable path is reduced to its file name first, so a full path such as one ending
        // in "SearchHost.exe" still counts as noise.
        if (IsNoiseToken(processName) || IsNoiseToken(FileName(executablePath)))
            return true;

        if (IsNoiseToken(className))
            return true;

        // Any path containing "PopupHost" counts as noise, even as part of a folder name, unlike
        // the exact-name check above.
        if (!string.IsNullOrWhiteSpace(executablePath)
            && executablePath.Contains("PopupHost", StringComparison.OrdinalIgnoreCase))
            return true;

        if (!string.IsNullOrWhiteSpace(title)
            && title.Equals("PopupHost", StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }

    /// <summary>
    /// Exibe rótulos claros em diagnósticos.
    /// </summary>
    public static string FormatProcessDisplayName(string? processName)
    {
        if (string.IsNullOrWhiteSpace(processName))
            return "?";

        // The same value is passed as both name and path, so only the name itself is tested for
        // the app's tokens.
        if (IsSelf(processName, processName))
            return "WorkspaceRestore";

        return processName;
    }

    private static bool ContainsSelfToken(string? value)
        => ContainsToken(value, "WorkspaceRestore")
           || ContainsToken(value, "ProjectDesk");

    private static bool ContainsToken(string? value, string token)
        => !string.IsNullOrWhiteSpace(value)
           && value.Contains(token, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matching is exact after trimming and dropping one ".exe" suffix: "SearchHost.exe" matches,
    /// "SearchHostX" does not.
    /// </summary>
    private static bool IsNoiseToken(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var token = value.Trim();
        if (token.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            token = token[..^4];

        return token.Equals("PopupHost", StringComparison.OrdinalIgnoreCase)
               || token.Equals("TextInputHost", StringComparison.OrdinalIgnoreCase)
               || token.Equals("ShellExperienceHost", StringComparison.OrdinalIgnoreCase)
               || token.Equals("SearchHost", StringComparison.OrdinalIgnoreCase)
               || token.Equals("StartMenuExperienceHost", StringComparison.OrdinalIgnoreCase);
    }

    private static string? FileName(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        try
        {
            // An invalid path falls back to the raw string so the noise check still runs on
            // something.
            return Path.GetFileName(path);
        }
        catch
        {
            return path;
        }
    }
}
