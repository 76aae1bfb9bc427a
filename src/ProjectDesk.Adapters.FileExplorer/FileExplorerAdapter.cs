/*
 * Turns File Explorer windows into saved folder content and back again. CaptureContentAsync stores
 * the window's folder, read through ExplorerFolderResolver or taken from the title when that
 * yields nothing, as a JSON payload with a "folderPath" property. GetFolderPath reads that same
 * property in CreateLaunchPlanAsync and ScoreCandidate, so the property name must stay the same on
 * both sides. The launch plan reopens the folder by passing it to explorer.exe, and candidate
 * windows are matched by folder path before falling back to title similarity.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using ProjectDesk.Adapters.Abstractions;
using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Matching;
using System.Text.Json;

namespace ProjectDesk.Adapters.FileExplorer;

public sealed class FileExplorerAdapter : IApplicationAdapter
{
    public string AdapterId => "explorer";
    public int Priority => 10;

    public bool CanHandle(AdapterWindowInfo window) =>
        string.Equals(window.ClassName, "CabinetWClass", StringComparison.OrdinalIgnoreCase)
        || string.Equals(window.ClassName, "ExploreWClass", StringComparison.OrdinalIgnoreCase);

    public Task<ContentDescriptor?> CaptureContentAsync(AdapterWindowInfo window, CancellationToken cancellationToken = default)
    {
        // When the resolver finds no path for the window, the title is used in its place, so the
        // payload may hold a display name and not a real path.
        var folderPath = TryGetFolderPath(window.Hwnd) ?? window.Title;
        var payload = string.IsNullOrWhiteSpace(folderPath)
            ? null
            : JsonSerializer.Serialize(new { folderPath });
        // A blank path leaves both key and payload null, but a descriptor of kind
        // "explorer-folder" is still returned.
        var contentKey = string.IsNullOrWhiteSpace(folderPath)
            ? null
            : LogicalWindowKey.ForExplorer(folderPath, 0);

        return Task.FromResult<ContentDescriptor?>(new ContentDescriptor("explorer-folder", contentKey, payload));
    }

    public Task<LaunchPlan> CreateLaunchPlanAsync(WindowSnapshot snapshot, WindowRule? rule = null, CancellationToken cancellationToken = default)
    {
        var folderPath = GetFolderPath(snapshot.ContentPayloadJson);
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            // Without a saved path nothing specific can be opened, so nothing is launched and the
            // user has to open the folder.
            return Task.FromResult(new LaunchPlan(
                Executable: null,
                Arguments: null,
                WorkingDirectory: null,
                WaitTimeout: TimeSpan.FromSeconds(20),
                RequiresUserLaunch: true));
        }

        // The quotes keep a path with spaces as one argument, so C:\My Files is passed as "C:\My
        // Files".
        var quoted = $"\"{folderPath}\"";
        return Task.FromResult(new LaunchPlan(
            Executable: "explorer.exe",
            Arguments: quoted,
            WorkingDirectory: null,
            WaitTimeout: TimeSpan.FromSeconds(15)));
    }

    public Task<AdapterLaunchResult> LaunchAsync(LaunchPlan plan, CancellationToken cancellationToken = default)
    {
        try
        {
            // A plan with no executable still starts explorer.exe with empty arguments. With shell
            // execute, Process.Start can return null when no new process is started, and that is
            // reported as a failure.
            using var proc = Process.Start(new ProcessStartInfo(plan.Executable ?? "explorer.exe", plan.Arguments ?? string.Empty)
            {
                UseShellExecute = true
            });

            return Task.FromResult(new AdapterLaunchResult(
                Success: proc is not null,
                Message: proc is null ? "Falha ao iniciar o Explorador de Arquivos." : null,
                ProcessId: proc?.Id));
        }
        catch (Exception ex)
        {
            // Any start failure becomes an unsuccessful result carrying the exception message, so
            // nothing is thrown to the caller.
            return Task.FromResult(new AdapterLaunchResult(false, ex.Message));
        }
    }

    public double ScoreCandidate(WindowSnapshot snapshot, AdapterWindowInfo candidate, ContentDescriptor? candidateContent = null)
    {
        if (!CanHandle(candidate)) return 0;

        var expectedPath = GetFolderPath(snapshot.ContentPayloadJson) ?? snapshot.ContentKey;
        // The candidate's path comes from its captured payload, then from a live ShellWindows
        // lookup that may come from the resolver's 20-second cache, and last from its title.
        var candidatePath = GetFolderPath(candidateContent?.PayloadJson) ?? TryGetFolderPath(candidate.Hwnd) ?? candidate.Title;

        if (SameFolderPath(expectedPath, candidatePath))
        {
            // Matching folders win outright with a score of 1.0. Otherwise the score comes only
            // from comparing the titles.
            return 1.0;
        }

        return WindowTitleText.Score(snapshot.WindowTitle, candidate.Title);
    }

    public Task<AdapterLaunchResult> RestoreInternalStateAsync(WindowSnapshot snapshot, AdapterWindowInfo candidate, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(new AdapterLaunchResult(
            Success: true,
            Message: "O Explorador de Arquivos não expõe estado interno adicional.",
            Hwnd: candidate.Hwnd));
    }

    private static string? TryGetFolderPath(nint hwnd)
    {
        return ExplorerFolderResolver.TryGetFolderPath(hwnd);
    }

    private static string? GetFolderPath(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(payload);
            // A payload without "folderPath" yields null, and malformed JSON is caught below and
            // also yields null.
            return document.RootElement.TryGetProperty("folderPath", out var pathProperty)
                ? pathProperty.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static bool SameFolderPath(string? first, string? second) => PathNormalization.SamePath(first, second, true);
}
