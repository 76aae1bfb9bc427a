using System.Text.Json;
using ProjectDesk.Adapters.Abstractions;
using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Matching;

namespace ProjectDesk.Adapters.Generic;

/// <summary>
/// Fallback adapter for any manageable window no specific adapter takes: content is the executable
/// and title, launch starts the executable again.
/// </summary>
public sealed class GenericAdapter : IApplicationAdapter
{
    public string AdapterId => "generic";

    /// <summary>
    /// Highest value, so it sorts last and every specific adapter is asked first.
    /// </summary>
    public int Priority => 1000;

    public bool CanHandle(AdapterWindowInfo window) => true;

    public Task<ContentDescriptor> CaptureContentAsync(AdapterWindowInfo window, CancellationToken cancellationToken = default)
    {
        // No content key: the capture builds the generic key from executable, class, title and
        // ordinal itself.
        return Task.FromResult(new ContentDescriptor(
            "generic-window",
            null,
            JsonSerializer.Serialize(new { executablePath = window.ExecutablePath, title = window.Title })));
    }

    public Task<LaunchPlan> CreateLaunchPlanAsync(WindowSnapshot snapshot, WindowRule? rule = null, CancellationToken cancellationToken = default)
    {
        // Without an executable path (e.g. an elevated process) there is nothing to launch; the
        // user has to start it.
        return Task.FromResult(new LaunchPlan(
            Executable: snapshot.ExecutablePath ?? string.Empty,
            Arguments: string.Empty,
            WorkingDirectory: string.Empty,
            WaitTimeout: TimeSpan.FromSeconds(15),
            RequiresUserLaunch: string.IsNullOrWhiteSpace(snapshot.ExecutablePath)));
    }

    public Task<AdapterLaunchResult> LaunchAsync(LaunchPlan plan, CancellationToken cancellationToken = default)
        => Task.FromResult(ProcessLaunch.Start(plan, "Falha ao iniciar o aplicativo."));

    /// <summary>
    /// 0 for another application; otherwise 0.5 for the application alone plus half the title
    /// score, so a same-title window reaches 0.925 (secure) and an unrelated title stays weak.
    /// </summary>
    public double ScoreCandidate(WindowSnapshot snapshot, AdapterWindowInfo candidate, ContentDescriptor? candidateContent = null)
    {
        if (!ApplicationIdentity.Same(snapshot.ProcessName, snapshot.ExecutablePath, candidate.ProcessName, candidate.ExecutablePath))
        {
            return 0;
        }

        return 0.5 + (WindowTitleText.Score(snapshot.WindowTitle, candidate.Title) / 2);
    }

    public Task<AdapterLaunchResult> RestoreInternalStateAsync(WindowSnapshot snapshot, AdapterWindowInfo candidate, CancellationToken cancellationToken = default)
        => Task.FromResult(new AdapterLaunchResult(true, Hwnd: candidate.Hwnd));
}
