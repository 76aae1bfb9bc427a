using System.Runtime.InteropServices;

namespace ProjectDesk.Infrastructure.VirtualDesktop.PrivateApi;

// Undocumented shell interfaces as laid out in Windows 11 24H2 and later (build 26100+). Only the
// methods called here are declared with their signatures; the other slots hold placeholders that
// keep the vtable order and are never called. Application views are passed as raw
// IApplicationView pointers.

/// <summary>IServiceProvider (servprov.h), implemented by the ImmersiveShell.</summary>
[ComImport]
[Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IShellServiceProvider
{
    [return: MarshalAs(UnmanagedType.IUnknown)]
    object QueryService(ref Guid guidService, ref Guid riid);
}

/// <summary>IObjectArray (objectarray.h).</summary>
[ComImport]
[Guid("92CA9DCD-5622-4BBA-A805-5E9F541BD8C9")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IObjectArray
{
    uint GetCount();

    [return: MarshalAs(UnmanagedType.IUnknown)]
    object GetAt(uint index, ref Guid riid);
}

[ComImport]
[Guid("3F07F4BE-B107-441A-AF0F-39D82529072C")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IVirtualDesktop
{
    void IsViewVisible();

    Guid GetId();

    /// <summary>HSTRING owned by the caller.</summary>
    nint GetName();

    /// <summary>HSTRING owned by the caller.</summary>
    nint GetWallpaperPath();
}

[ComImport]
[Guid("53F5CA0B-158F-4124-900C-057158060B27")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IVirtualDesktopManagerInternal
{
    void GetCount();

    void MoveViewToDesktop(nint view, IVirtualDesktop desktop);

    void CanViewMoveDesktops();

    IVirtualDesktop GetCurrentDesktop();

    IObjectArray GetDesktops();

    void GetAdjacentDesktop();

    void SwitchDesktop();

    void SwitchDesktopAndMoveForegroundView();

    IVirtualDesktop CreateDesktop();

    void MoveDesktop();

    void RemoveDesktop();

    IVirtualDesktop FindDesktop(ref Guid desktopId);

    void GetDesktopSwitchIncludeExcludeViews();

    void SetDesktopName(IVirtualDesktop desktop, nint name);
}

[ComImport]
[Guid("1841C6D7-4F9D-42C0-AF41-8747538F10E5")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IApplicationViewCollection
{
    void GetViews();

    void GetViewsByZOrder();

    void GetViewsByAppUserModelId();

    /// <summary>The view comes back AddRef'ed; the caller releases it.</summary>
    void GetViewForHwnd(nint hwnd, out nint view);
}

[ComImport]
[Guid("4CE81583-1E4C-4632-A621-07A53543148F")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IVirtualDesktopPinnedApps
{
    void IsAppIdPinned();

    void PinAppID();

    void UnpinAppID();

    [return: MarshalAs(UnmanagedType.Bool)]
    bool IsViewPinned(nint view);

    void PinView(nint view);

    void UnpinView(nint view);
}

/// <summary>WinRT strings (winstring.h), which the desktop name methods take and return.</summary>
internal static class HString
{
    public static nint Create(string value)
    {
        Marshal.ThrowExceptionForHR(WindowsCreateString(value, (uint)value.Length, out var handle));
        return handle;
    }

    /// <summary>Reads and frees the string; a null handle is the empty string.</summary>
    public static string Consume(nint handle)
    {
        if (handle == 0)
            return string.Empty;
        try
        {
            var buffer = WindowsGetStringRawBuffer(handle, out var length);
            return Marshal.PtrToStringUni(buffer, (int)length);
        }
        finally
        {
            Delete(handle);
        }
    }

    public static void Delete(nint handle) => WindowsDeleteString(handle);

    [DllImport("combase.dll", ExactSpelling = true)]
    private static extern int WindowsCreateString([MarshalAs(UnmanagedType.LPWStr)] string sourceString, uint length, out nint hstring);

    [DllImport("combase.dll", ExactSpelling = true)]
    private static extern int WindowsDeleteString(nint hstring);

    [DllImport("combase.dll", ExactSpelling = true)]
    private static extern nint WindowsGetStringRawBuffer(nint hstring, out uint length);
}
