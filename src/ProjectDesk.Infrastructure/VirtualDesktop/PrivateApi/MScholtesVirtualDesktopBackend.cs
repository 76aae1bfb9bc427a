using System.Runtime.InteropServices;
using ProjectDesk.Infrastructure.Logging;
using ProjectDesk.Infrastructure.VirtualDesktop.Abstractions;

namespace ProjectDesk.Infrastructure.VirtualDesktop.PrivateApi;

/// <summary>
/// The shell's undocumented virtual-desktop services, reached through the ImmersiveShell's
/// IServiceProvider: enumerate, create and name desktops, move and pin any process's windows.
/// Used only on the Windows builds whose layout the declarations in ShellInterop.cs follow. Every
/// member must run on the STA executor thread.
/// </summary>
public sealed class MScholtesVirtualDesktopBackend
{
    private static readonly Guid ImmersiveShellClassId = new("C2F03A33-21F5-47FA-B4BB-156362A2F239");
    private static readonly Guid VirtualDesktopManagerInternalServiceId = new("C5E0CDCA-7B6E-41B2-9FC4-D93975CC467B");
    private static readonly Guid VirtualDesktopPinnedAppsServiceId = new("B5A399E7-1C87-46B8-88E9-FC5747B171BD");
    private const int RpcEDisconnected = unchecked((int)0x80010108);
    private const int RpcSServerUnavailable = unchecked((int)0x800706BA);

    private readonly bool _compatibilityOk;
    private IVirtualDesktopManagerInternal? _manager;
    private IApplicationViewCollection? _views;
    private IVirtualDesktopPinnedApps? _pinnedApps;
    private bool _failureLogged;

    public MScholtesVirtualDesktopBackend(bool compatibilityOk) => _compatibilityOk = compatibilityOk;

    /// <summary>
    /// Connects on first use and again after a failed call (Explorer restarts drop the shell's
    /// objects). False when the build is not supported or the shell refuses the interfaces.
    /// </summary>
    public bool TryConnect()
    {
        if (!_compatibilityOk)
            return false;
        if (_manager is not null)
            return true;

        try
        {
            var shell = (IShellServiceProvider)Activator.CreateInstance(
                Type.GetTypeFromCLSID(ImmersiveShellClassId, throwOnError: true)!)!;
            var views = (IApplicationViewCollection)QueryService(shell, typeof(IApplicationViewCollection).GUID, typeof(IApplicationViewCollection).GUID);
            var pinnedApps = (IVirtualDesktopPinnedApps)QueryService(shell, VirtualDesktopPinnedAppsServiceId, typeof(IVirtualDesktopPinnedApps).GUID);
            _manager = (IVirtualDesktopManagerInternal)QueryService(shell, VirtualDesktopManagerInternalServiceId, typeof(IVirtualDesktopManagerInternal).GUID);
            (_views, _pinnedApps) = (views, pinnedApps);
            return true;
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException)
        {
            // Logged once, so a shell without these interfaces does not fill the log.
            if (!_failureLogged)
            {
                _failureLogged = true;
                LogBootstrap.VirtualDesktop.Warning(ex, "Private virtual-desktop API unavailable; using the public manager.");
            }

            return false;
        }
    }

    public IReadOnlyList<VirtualDesktopInfo> GetDesktops() => Call(manager =>
    {
        var array = manager.GetDesktops();
        var iid = typeof(IVirtualDesktop).GUID;
        var count = array.GetCount();
        var desktops = new List<VirtualDesktopInfo>((int)count);
        for (uint i = 0; i < count; i++)
        {
            var desktop = (IVirtualDesktop)array.GetAt(i, ref iid);
            var wallpaper = HString.Consume(desktop.GetWallpaperPath());
            desktops.Add(new VirtualDesktopInfo(
                desktop.GetId(),
                HString.Consume(desktop.GetName()),
                (int)i,
                wallpaper.Length == 0 ? null : wallpaper));
        }

        return desktops;
    });

    public Guid GetCurrentDesktopId() => Call(manager => manager.GetCurrentDesktop().GetId());

    public bool IsWindowPinned(nint hwnd) => Call(_ => WithView(hwnd, view => _pinnedApps!.IsViewPinned(view)));

    public void SetWindowPinned(nint hwnd, bool pinned) => Call(_ => WithView(hwnd, view =>
    {
        if (pinned)
            _pinnedApps!.PinView(view);
        else
            _pinnedApps!.UnpinView(view);
        return true;
    }));

    public void MoveWindow(nint hwnd, Guid desktopId) => Call(manager =>
    {
        var desktop = manager.FindDesktop(ref desktopId);
        return WithView(hwnd, view =>
        {
            manager.MoveViewToDesktop(view, desktop);
            return true;
        });
    });

    /// <summary>The new desktop goes to the end of the list; a blank name keeps the default.</summary>
    public Guid CreateDesktop(string name) => Call(manager =>
    {
        var desktop = manager.CreateDesktop();
        if (!string.IsNullOrWhiteSpace(name))
        {
            var hstring = HString.Create(name);
            try { manager.SetDesktopName(desktop, hstring); }
            finally { HString.Delete(hstring); }
        }

        return desktop.GetId();
    });

    private T Call<T>(Func<IVirtualDesktopManagerInternal, T> work)
    {
        if (!TryConnect())
            throw new InvalidOperationException("API privada de áreas virtuais indisponível.");
        try
        {
            return work(_manager!);
        }
        catch (COMException ex) when (ex.HResult is RpcEDisconnected or RpcSServerUnavailable)
        {
            // Explorer restarted: the objects are dropped so the next call reconnects.
            (_manager, _views, _pinnedApps) = (null, null, null);
            throw;
        }
    }

    private T WithView<T>(nint hwnd, Func<nint, T> work)
    {
        _views!.GetViewForHwnd(hwnd, out var view);
        try { return work(view); }
        finally { Marshal.Release(view); }
    }

    private static object QueryService(IShellServiceProvider shell, Guid service, Guid iid) =>
        shell.QueryService(ref service, ref iid);
}
