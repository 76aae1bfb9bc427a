namespace ProjectDesk.Infrastructure.VirtualDesktop.Abstractions;

/// <summary>
/// A Windows virtual desktop: its GUID, its name (blank until the user names it), its zero-based
/// position in Task View, and its wallpaper when it has its own.
/// </summary>
public sealed record VirtualDesktopInfo(Guid Id, string Name, int Order, string? WallpaperPath);
