using System.Runtime.InteropServices;

namespace ProjectDesk.Infrastructure.VirtualDesktop;

/// <summary>
/// The documented IVirtualDesktopManager (shobjidl_core.h). It answers for any window, but moves
/// only windows of this process. Call it on the STA executor thread only: the COM object is
/// created on first use, so it lives in that apartment.
/// </summary>
public sealed class PublicVirtualDesktopManager
{
    private static readonly Guid VirtualDesktopManagerClassId = new("aa509086-5ca9-4c25-8f95-589d3c07b48a");

    private IVirtualDesktopManager? _manager;

    private IVirtualDesktopManager Manager => _manager ??= (IVirtualDesktopManager)Activator.CreateInstance(
        Type.GetTypeFromCLSID(VirtualDesktopManagerClassId, throwOnError: true)!)!;

    public Guid GetWindowDesktopId(nint hwnd) => Manager.GetWindowDesktopId(hwnd);

    public bool IsWindowOnCurrentVirtualDesktop(nint hwnd) => Manager.IsWindowOnCurrentVirtualDesktop(hwnd);

    public void MoveWindowToDesktop(nint hwnd, Guid desktopId) => Manager.MoveWindowToDesktop(hwnd, ref desktopId);

    [ComImport]
    [Guid("a5cd92ff-29be-454c-8d04-d82879fb3f1b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IVirtualDesktopManager
    {
        [return: MarshalAs(UnmanagedType.Bool)]
        bool IsWindowOnCurrentVirtualDesktop(nint topLevelWindow);

        Guid GetWindowDesktopId(nint topLevelWindow);

        void MoveWindowToDesktop(nint topLevelWindow, ref Guid desktopId);
    }
}
