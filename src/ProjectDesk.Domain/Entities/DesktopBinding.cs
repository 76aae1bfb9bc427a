namespace ProjectDesk.Domain.Entities;

/// <summary>
/// Links a project space to a Windows virtual desktop. WindowsDesktopGuid is nullable, so a binding
/// can exist before any desktop has been resolved for it.
/// </summary>
public sealed class DesktopBinding
{
    public Guid Id { get; set; }
    public Guid ProjectSpaceId { get; set; }

    /// <summary>
    /// Undocumented public GUID extracted from IVirtualDesktop.Id by adapter.
    /// </summary>
    public Guid? WindowsDesktopGuid { get; set; }

    public string? WindowsDesktopName { get; set; }

    /// <summary>
    /// Weak fallback only.
    /// </summary>
    public int? WindowsDesktopOrder { get; set; }

    public string? WindowsBuild { get; set; }
    public DateTimeOffset LastSeenAt { get; set; }
}
