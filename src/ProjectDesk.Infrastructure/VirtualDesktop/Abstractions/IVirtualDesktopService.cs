namespace ProjectDesk.Infrastructure.VirtualDesktop.Abstractions;

/// <summary>
/// Windows virtual desktops and the windows on them.
/// </summary>
public interface IVirtualDesktopService
{
    Task<IReadOnlyList<VirtualDesktopInfo>> GetDesktopsAsync(CancellationToken cancellationToken = default);

    Task<Guid?> GetCurrentDesktopIdAsync(CancellationToken cancellationToken = default);

    /// <summary>Null when unknown; Guid.Empty when the window is on no desktop.</summary>
    Task<Guid?> GetDesktopIdForWindowAsync(nint hwnd, CancellationToken cancellationToken = default);

    Task<bool> IsWindowOnCurrentDesktopAsync(nint hwnd, CancellationToken cancellationToken = default);

    /// <summary>Pinned windows show on every desktop.</summary>
    Task<bool> IsWindowPinnedAsync(nint hwnd, CancellationToken cancellationToken = default);

    Task SetWindowPinnedAsync(nint hwnd, bool pinned, CancellationToken cancellationToken = default);

    Task MoveWindowAsync(nint hwnd, Guid desktopId, CancellationToken cancellationToken = default);

    /// <summary>Creates a desktop at the end of the list with this name; returns its GUID.</summary>
    Task<Guid> CreateDesktopAsync(string name, CancellationToken cancellationToken = default);
}
