using ProjectDesk.Domain.Enums;

namespace ProjectDesk.Domain.Entities;

/// <summary>
/// Pure data receipt. Contains ZERO restore logic, ZERO HWND-to-monitor coupling.
/// </summary>
public sealed class WindowSnapshot
{
    public Guid Id { get; set; }
    public Guid SessionSnapshotId { get; set; }
    /// <summary>
    /// Every window receipt belongs to one session snapshot and one project space.
    /// </summary>
    public Guid ProjectSpaceId { get; set; }

    /// <summary>Strategy adapter identifier.</summary>
    public string AdapterId { get; set; } = string.Empty;

    /// <summary>Strongest stable user-visible identity, or a neutral HWND fallback.</summary>
    public string LogicalWindowKey { get; set; } = string.Empty;

    public string? ExecutablePath { get; set; }
    public string? ProcessName { get; set; }
    public string? WindowClass { get; set; }
    public string? WindowTitle { get; set; }

    public string? ContentType { get; set; }
    public string? ContentKey { get; set; }
    public string? ContentPayloadJson { get; set; }

    public Guid? WindowsDesktopGuid { get; set; }

    /// <summary>Stable per-window identity within a monitor topology snapshot.</summary>
    public string? MonitorKey { get; set; }

    /// <summary>
    /// Durable semantic monitor identity.
    /// </summary>
    public string? StableMonitorId { get; set; }

    /// <summary>
    /// Current rect in pixels. It is nullable because a capture may have no usable rect, and
    /// minimized windows report 0,0.
    /// </summary>
    public int? LeftPosition { get; set; }
    public int? TopPosition { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }

    /// <summary>
    /// Proportional coordinates relative to monitor work area.
    /// </summary>
    public double? RelativeLeft { get; set; }
    /// <summary>
    /// Example: a window at x=960 in a work area 1920 wide that starts at 0 gives RelativeLeft 0.5.
    /// Width 960 gives RelativeWidth 0.5.
    /// </summary>
    public double? RelativeTop { get; set; }
    public double? RelativeWidth { get; set; }
    public double? RelativeHeight { get; set; }

    /// <summary>
    /// Restored/normal rect from GetWindowPlacement. Preferred over current rect
    /// for restore because minimized windows report current rect as 0,0.
    /// </summary>
    public int? NormalLeft { get; set; }
    public int? NormalTop { get; set; }
    public int? NormalWidth { get; set; }
    public int? NormalHeight { get; set; }

    /// <summary>Raw User32 show command (SW_SHOW, SW_HIDE, SW_MINIMIZE, SW_MAXIMIZE, …).</summary>
    public int? ShowCommand { get; set; }

    public bool IsMaximized { get; set; }
    public bool IsMinimized { get; set; }
    public bool IsGlobal { get; set; }
    /// <summary>
    /// Null means no z-order was captured. Lower values are not assumed to be on top unless the
    /// capture code defines it that way.
    /// </summary>
    public int? ZOrderIndex { get; set; }
    /// <summary>
    /// RestorePriority is not nullable, so every receipt carries a priority that defaults to 0.
    /// </summary>
    public int RestorePriority { get; set; }
    public DateTimeOffset LastSeenAt { get; set; }

    /// <summary>
    /// Exact observed HWND AT CAPTURE TIME.
    /// Process restart changes the real HWND, so fresh restore MUST NOT reinterpret this number.
    /// </summary>
    public nint? SourceHwnd { get; set; }
}
