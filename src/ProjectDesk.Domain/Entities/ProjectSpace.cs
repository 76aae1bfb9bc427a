using ProjectDesk.Domain.Enums;

namespace ProjectDesk.Domain.Entities;

public sealed class ProjectSpace
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? AccentColor { get; set; }
    public string? IconKey { get; set; }
    public int SortOrder { get; set; }
    /// <summary>
    /// Spaces start enabled unless they are turned off explicitly.
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    public bool IsGlobalSpace { get; set; }

    /// <summary>
    /// Wallpaper to apply when switching INTO this space. Null means keep
    /// the wallpaper that happens to be active.
    /// </summary>
    public string? PreferredWallpaper { get; set; }

    /// <summary>
    /// Soft delete. The row stays with IsDeleted set and DeletedAt recording when, so other rows
    /// that hold this ProjectSpaceId still resolve.
    /// </summary>
    public bool IsDeleted { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }

    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
