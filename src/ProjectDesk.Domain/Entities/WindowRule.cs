/*
 * Describes one window rule: optional executable, class and title-regex matches, an action, an
 * optional target project space, and launch details.
 */
namespace ProjectDesk.Domain.Entities;

public sealed class WindowRule
{
    public Guid Id { get; set; }
    public string? MatchExecutable { get; set; }
    public string? MatchWindowClass { get; set; }
    public string? MatchTitleRegex { get; set; }
    public Guid? TargetProjectSpaceId { get; set; }
    /// <summary>
    /// Action is free text, not an enum, and starts empty.
    /// </summary>
    public string Action { get; set; } = string.Empty;
    public string? AdapterId { get; set; }
    public string? LaunchCommand { get; set; }
    public string? LaunchArguments { get; set; }
    public bool IsEnabled { get; set; } = true;
    public int Priority { get; set; }
}
