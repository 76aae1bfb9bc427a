/*
 * Defines what an application adapter must offer: test whether it handles a window, capture that
 * window's content, build and run a launch plan from a window snapshot, score candidate windows
 * against a snapshot, and restore internal state into a chosen candidate.
 */
using System.Threading;
using System.Threading.Tasks;
using ProjectDesk.Domain.Entities;

namespace ProjectDesk.Adapters.Abstractions;

public interface IApplicationAdapter
{
    string AdapterId { get; }
    int Priority { get; }
    bool CanHandle(AdapterWindowInfo window);
    Task<ContentDescriptor> CaptureContentAsync(AdapterWindowInfo window, CancellationToken cancellationToken = default);
    /// <summary>
    /// The window rule is optional and defaults to null.
    /// </summary>
    Task<LaunchPlan> CreateLaunchPlanAsync(WindowSnapshot snapshot, WindowRule? rule = null, CancellationToken cancellationToken = default);
    Task<AdapterLaunchResult> LaunchAsync(LaunchPlan plan, CancellationToken cancellationToken = default);
    /// <summary>
    /// Synchronous, unlike the other operations; captured content for the candidate may be left out
    /// as null.
    /// </summary>
    double ScoreCandidate(WindowSnapshot snapshot, AdapterWindowInfo candidate, ContentDescriptor? candidateContent = null);
    Task<AdapterLaunchResult> RestoreInternalStateAsync(WindowSnapshot snapshot, AdapterWindowInfo candidate, CancellationToken cancellationToken = default);
}
