using System.Text.Json;
using System.Text.RegularExpressions;
using ProjectDesk.Adapters.Abstractions;
using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Matching;

namespace ProjectDesk.Adapters.Cursor;

/// <summary>
/// Adapter for Cursor editor windows. The content is the workspace folder named in the title
/// ("arquivo - pasta - Cursor"); Cursor reopens its own session, so nothing is launched here.
/// </summary>
public sealed partial class CursorAdapter : IApplicationAdapter
{
    public string AdapterId => "cursor";

    public int Priority => 20;

    public bool CanHandle(AdapterWindowInfo window)
        => string.Equals(window.ProcessName, "Cursor", StringComparison.OrdinalIgnoreCase)
           || string.Equals(PathNormalization.FileName(window.ExecutablePath), "Cursor.exe", StringComparison.OrdinalIgnoreCase);

    public Task<ContentDescriptor> CaptureContentAsync(AdapterWindowInfo window, CancellationToken cancellationToken = default)
    {
        // A window without a folder (welcome screen) keeps the content type but no key, so the
        // capture falls back to the generic key.
        var workspace = WorkspaceFromTitle(window.Title);
        return Task.FromResult(workspace is null
            ? new ContentDescriptor("cursor-workspace", null, null)
            : new ContentDescriptor("cursor-workspace", LogicalWindowKey.ForCursor(workspace), JsonSerializer.Serialize(new { workspace })));
    }

    public Task<LaunchPlan> CreateLaunchPlanAsync(WindowSnapshot snapshot, WindowRule? rule = null, CancellationToken cancellationToken = default)
    {
        // The plan only waits for Cursor to reopen its own windows; no second instance is started.
        return Task.FromResult(new LaunchPlan(
            Executable: snapshot.ExecutablePath ?? string.Empty,
            Arguments: string.Empty,
            WorkingDirectory: string.Empty,
            WaitTimeout: TimeSpan.FromSeconds(90),
            PreferExistingWindows: ProjectDeskWindow.IsSelfLaunchingAdapter(AdapterId),
            Notes: "O Cursor reabre a própria sessão."));
    }

    public Task<AdapterLaunchResult> LaunchAsync(LaunchPlan plan, CancellationToken cancellationToken = default)
        => Task.FromResult(new AdapterLaunchResult(true, "Aguardando o Cursor restaurar a própria sessão."));

    public double ScoreCandidate(WindowSnapshot snapshot, AdapterWindowInfo candidate, ContentDescriptor? candidateContent = null)
    {
        if (!CanHandle(candidate))
        {
            return 0;
        }

        // Both workspaces known: the folder alone decides, whatever file is open in the editor.
        var expected = WorkspaceFromTitle(snapshot.WindowTitle);
        var actual = WorkspaceFromTitle(candidate.Title);
        if (expected is not null && actual is not null)
        {
            return string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase) ? 1.0 : 0;
        }

        return WindowTitleText.Score(snapshot.WindowTitle, candidate.Title);
    }

    public Task<AdapterLaunchResult> RestoreInternalStateAsync(WindowSnapshot snapshot, AdapterWindowInfo candidate, CancellationToken cancellationToken = default)
        => Task.FromResult(new AdapterLaunchResult(true, Hwnd: candidate.Hwnd));

    /// <summary>
    /// The segment before the trailing application name: "app.ts - repo - Cursor" and
    /// "repo - Cursor" both give "repo"; a title with no separator gives null.
    /// </summary>
    private static string? WorkspaceFromTitle(string? title)
    {
        var segments = TitleSeparator().Split(WindowTitleText.Normalize(title));
        return segments.Length >= 2 && !string.IsNullOrWhiteSpace(segments[^2]) ? segments[^2].Trim() : null;
    }

    [GeneratedRegex(@"\s+[-—–]\s+", RegexOptions.CultureInvariant)]
    private static partial Regex TitleSeparator();
}
