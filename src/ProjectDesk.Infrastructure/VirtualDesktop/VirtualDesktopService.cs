using Microsoft.Win32;
using ProjectDesk.Infrastructure.VirtualDesktop.Abstractions;
using ProjectDesk.Infrastructure.VirtualDesktop.PrivateApi;
using ProjectDesk.Win32;

namespace ProjectDesk.Infrastructure.VirtualDesktop;

/// <summary>
/// Virtual desktops through the private shell backend where this Windows build supports it, and
/// through the documented manager otherwise. Every COM call runs on the one STA executor. Queries
/// that fail answer "unknown" (null / false, logged by the executor); changes throw.
/// </summary>
public sealed class VirtualDesktopService : IVirtualDesktopService
{
    private const string ExplorerDesktopsKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\VirtualDesktops";

    private readonly MScholtesVirtualDesktopBackend _backend;
    private readonly PublicVirtualDesktopManager _public;
    private readonly StaComExecutor _executor;

    public VirtualDesktopService(MScholtesVirtualDesktopBackend backend, PublicVirtualDesktopManager publicManager, StaComExecutor executor)
    {
        _backend = backend;
        _public = publicManager;
        _executor = executor;
    }

    /// <summary>
    /// Without the private backend, the list Explorer keeps in the registry stands in: same GUIDs
    /// and order, names only for desktops the user renamed.
    /// </summary>
    public Task<IReadOnlyList<VirtualDesktopInfo>> GetDesktopsAsync(CancellationToken cancellationToken = default) =>
        Run(() => _backend.TryConnect() ? _backend.GetDesktops() : ReadDesktopsFromRegistry(), "GetDesktops", cancellationToken);

    public Task<Guid?> GetCurrentDesktopIdAsync(CancellationToken cancellationToken = default) =>
        Query<Guid?>(() => _backend.TryConnect() ? _backend.GetCurrentDesktopId() : ReadCurrentDesktopFromRegistry(), null, "GetCurrentDesktop", cancellationToken);

    public Task<Guid?> GetDesktopIdForWindowAsync(nint hwnd, CancellationToken cancellationToken = default) =>
        Query<Guid?>(() => _public.GetWindowDesktopId(hwnd), null, "GetWindowDesktopId", cancellationToken);

    public Task<bool> IsWindowOnCurrentDesktopAsync(nint hwnd, CancellationToken cancellationToken = default) =>
        Query(() => _public.IsWindowOnCurrentVirtualDesktop(hwnd), false, "IsWindowOnCurrentVirtualDesktop", cancellationToken);

    /// <summary>The documented manager cannot tell pinned windows; without the backend none is.</summary>
    public Task<bool> IsWindowPinnedAsync(nint hwnd, CancellationToken cancellationToken = default) =>
        Query(() => _backend.TryConnect() && _backend.IsWindowPinned(hwnd), false, "IsViewPinned", cancellationToken);

    public Task SetWindowPinnedAsync(nint hwnd, bool pinned, CancellationToken cancellationToken = default) =>
        Run(() =>
        {
            RequireBackend("fixar janelas em todas as áreas");
            _backend.SetWindowPinned(hwnd, pinned);
            return true;
        }, pinned ? "PinView" : "UnpinView", cancellationToken);

    /// <summary>The documented manager moves only this process's windows.</summary>
    public Task MoveWindowAsync(nint hwnd, Guid desktopId, CancellationToken cancellationToken = default) =>
        Run(() =>
        {
            if (_backend.TryConnect())
                _backend.MoveWindow(hwnd, desktopId);
            else
                _public.MoveWindowToDesktop(hwnd, desktopId);
            return true;
        }, "MoveWindowToDesktop", cancellationToken);

    public Task<Guid> CreateDesktopAsync(string name, CancellationToken cancellationToken = default) =>
        Run(() =>
        {
            RequireBackend("criar áreas virtuais");
            return _backend.CreateDesktop(name);
        }, "CreateDesktop", cancellationToken);

    private void RequireBackend(string action)
    {
        if (!_backend.TryConnect())
            throw new NotSupportedException($"Não é possível {action} nesta versão do Windows (modo seguro).");
    }

    private Task<T> Run<T>(Func<T> work, string operation, CancellationToken cancellationToken) =>
        cancellationToken.IsCancellationRequested
            ? Task.FromCanceled<T>(cancellationToken)
            : _executor.InvokeAsync(work, operation);

    private Task<T> Query<T>(Func<T> work, T fallback, string operation, CancellationToken cancellationToken) =>
        cancellationToken.IsCancellationRequested
            ? Task.FromCanceled<T>(cancellationToken)
            : _executor.TryInvokeAsync(work, fallback, operation);

    private static IReadOnlyList<VirtualDesktopInfo> ReadDesktopsFromRegistry()
    {
        using var key = Registry.CurrentUser.OpenSubKey(ExplorerDesktopsKey);
        // VirtualDesktopIDs holds the desktop GUIDs back to back, 16 bytes each, in Task View order.
        var ids = key?.GetValue("VirtualDesktopIDs") as byte[] ?? [];
        var desktops = new List<VirtualDesktopInfo>(ids.Length / 16);
        for (var i = 0; i + 16 <= ids.Length; i += 16)
        {
            var id = new Guid(ids.AsSpan(i, 16));
            using var desktopKey = key!.OpenSubKey($@"Desktops\{id:B}");
            desktops.Add(new VirtualDesktopInfo(
                id,
                desktopKey?.GetValue("Name") as string ?? string.Empty,
                desktops.Count,
                desktopKey?.GetValue("Wallpaper") as string));
        }

        return desktops;
    }

    private static Guid? ReadCurrentDesktopFromRegistry()
    {
        using var key = Registry.CurrentUser.OpenSubKey(ExplorerDesktopsKey);
        return key?.GetValue("CurrentVirtualDesktop") is byte[] { Length: 16 } bytes ? new Guid(bytes) : null;
    }
}
