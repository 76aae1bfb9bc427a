/*
 * Immutable, init-only snapshot of one workspace for display: identity, appearance, last capture
 * time, window, monitor and desktop counts, health state with label and detail, and
 * enabled/deleted flags.
 */
using ProjectDesk.Domain.Enums;

namespace ProjectDesk.Domain.Workspaces;

public sealed class WorkspaceSummary
{
    public Guid Id { get; init; }

    public string Name { get; init; } = string.Empty;

    public string? Description { get; init; }

    public string? AccentColor { get; init; }

    public string? IconKey { get; init; }

    public DateTimeOffset? LastCapturedAt { get; init; }

    public int WindowCount { get; init; }

    public int MonitorCount { get; init; }

    /// <summary>
    /// Defaults to 1 when an initializer leaves it unset, unlike the other counts, which default to
    /// 0.
    /// </summary>
    public int VirtualDesktopCount { get; init; } = 1;

    public WorkspaceHealth Health { get; init; }

    public string? HealthDetail { get; init; }

    public string HealthLabel { get; init; } = string.Empty;

    public bool IsEnabled { get; init; }

    public bool IsDeleted { get; init; }

    public string? BoundDesktopName { get; init; }
}
