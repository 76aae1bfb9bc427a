/*
 * Lists visible top-level windows that look like application windows and takes a snapshot of each
 * one's title, class, process, bounds and min/max state. EnumerateTopLevelWindows applies
 * IsManageableWindow as a filter and then asks GetWindowInfo for a WindowInfo; a window that fails
 * either step is left out. GetPlacement and SetPlacement carry a window's placement through
 * WindowPlacementInfo, which converts to and from the native WINDOWPLACEMENT struct, so a
 * placement read earlier can be written back.
 */
using System.Runtime.InteropServices;
using System.Text;
using static ProjectDesk.Win32.NativeMethods;

namespace ProjectDesk.Win32;

/// <summary>
/// Immutable snapshot of a top-level window at enumeration time.
/// </summary>
public sealed record WindowInfo(
    nint Hwnd,
    string Title,
    string ClassName,
    uint ProcessId,
    string ProcessName,
    string ExecutablePath,
    int Left,
    int Top,
    int Width,
    int Height,
    bool IsMaximized,
    bool IsMinimized);

/// <summary>
/// Managed copy of WINDOWPLACEMENT: the restored rectangle as four edges, plus the minimized and
/// maximized positions.
/// </summary>
public sealed record WindowPlacementInfo(
    int ShowCmd,
    int Flags,
    int NormalLeft,
    int NormalTop,
    int NormalRight,
    int NormalBottom,
    int MinX,
    int MinY,
    int MaxX,
    int MaxY)
{
    /// <summary>
    /// Sizes come from the edges; for example, NormalLeft 100 and NormalRight 900 give a
    /// NormalWidth of 800.
    /// </summary>
    public int NormalWidth => NormalRight - NormalLeft;
    public int NormalHeight => NormalBottom - NormalTop;
    /// <summary>
    /// State is read only from ShowCmd, so it reflects the placement when it was captured.
    /// </summary>
    public bool IsMinimized => ShowCmd == SW_SHOWMINIMIZED;
    public bool IsMaximized => ShowCmd == SW_SHOWMAXIMIZED;

    public static WindowPlacementInfo FromNative(in WINDOWPLACEMENT placement) => new(
        placement.showCmd,
        placement.flags,
        placement.rcNormalPosition.Left,
        placement.rcNormalPosition.Top,
        placement.rcNormalPosition.Right,
        placement.rcNormalPosition.Bottom,
        placement.ptMinPosition.X,
        placement.ptMinPosition.Y,
        placement.ptMaxPosition.X,
        placement.ptMaxPosition.Y);

    public WINDOWPLACEMENT ToNative() => new()
    {
        length = Marshal.SizeOf<WINDOWPLACEMENT>(),
        flags = Flags,
        showCmd = ShowCmd,
        ptMinPosition = new POINT { X = MinX, Y = MinY },
        ptMaxPosition = new POINT { X = MaxX, Y = MaxY },
        rcNormalPosition = new RECT
        {
            Left = NormalLeft,
            Top = NormalTop,
            Right = NormalRight,
            Bottom = NormalBottom
        }
    };
}

public static class WindowEnumerator
{
    public static IReadOnlyList<WindowInfo> EnumerateTopLevelWindows()
    {
        var results = new List<WindowInfo>();
        // The shell window is fetched once and passed to the filter so that it is excluded.
        var shell = GetShellWindow();

        EnumWindows(
            (hwnd, _) =>
            {
                if (!IsManageableWindow(hwnd, shell))
                {
                    return true;
                }

                var info = GetWindowInfo(hwnd);
                if (info is not null)
                {
                    results.Add(info);
                }

                return true;
            },
            0);

        return results;
    }

    public static bool IsManageableWindow(nint hwnd, nint shellWindow = 0)
    {
        if (hwnd == 0 || !IsWindow(hwnd))
        {
            return false;
        }

        if (!IsWindowVisible(hwnd))
        {
            return false;
        }

        // The shell window is excluded only when a nonzero handle is supplied.
        if (shellWindow != 0 && hwnd == shellWindow)
        {
            return false;
        }

        if (!GetWindowRect(hwnd, out var rect))
        {
            return false;
        }

        // Zero or negative extents, such as a 0x0 placeholder window, are rejected.
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            return false;
        }

        var className = GetClassName(hwnd);
        // The trailing check lets ApplicationFrameWindow through even though it is in the list, so
        // such frames go on to the title test below; every other listed class is rejected here.
        if (className is "Windows.UI.Core.CoreWindow"
            or "ApplicationFrameWindow"
            or "Shell_SecondaryTrayWnd"
            or "EdgeUiInputTopWndClass"
            or "Shell_TrayWnd"
            or "Progman"
            or "WorkerW"
            or "DV2ControlHost"
            or "MsgrIMEWindowClass"
            or "SysShadow"
            or "Button"
            or "ThumbnailDeviceHelperWnd"
            or "Internet Explorer_Hidden"
            or "NotifyIconOverflowWindow"
            or "Shell_CharmWindow"
            && className is not "ApplicationFrameWindow")
        {
            return false;
        }

        // An ApplicationFrameWindow survives only when it has a non-blank title.
        if (string.IsNullOrWhiteSpace(GetWindowTitle(hwnd)) && className == "ApplicationFrameWindow")
        {
            return false;
        }

        return true;
    }

    public static WindowInfo? GetWindowInfo(nint hwnd)
    {
        // Any exception from the native calls or process lookups yields null, and
        // EnumerateTopLevelWindows then skips the window.
        try
        {
            GetWindowThreadProcessId(hwnd, out var processId);
            GetWindowRect(hwnd, out var rect);

            var processName = ProcessInspector.GetProcessName(processId);
            var executablePath = ProcessInspector.GetExecutablePath(processId);

            return new WindowInfo(
                Hwnd: hwnd,
                Title: GetWindowTitle(hwnd),
                ClassName: GetClassName(hwnd),
                ProcessId: processId,
                ProcessName: processName,
                ExecutablePath: executablePath,
                Left: rect.Left,
                Top: rect.Top,
                Width: rect.Width,
                Height: rect.Height,
                IsMaximized: IsZoomed(hwnd),
                IsMinimized: IsIconic(hwnd));
        }
        catch
        {
            return null;
        }
    }

    public static WindowPlacementInfo GetPlacement(nint hwnd)
    {
        // length must be set before the call; on failure the exception names the handle in hex.
        var placement = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
        if (!GetWindowPlacement(hwnd, ref placement))
        {
            throw new InvalidOperationException($"GetWindowPlacement failed for 0x{hwnd:X}");
        }

        return WindowPlacementInfo.FromNative(placement);
    }

    public static void SetPlacement(nint hwnd, WindowPlacementInfo placementInfo)
    {
        var placement = placementInfo.ToNative();
        if (!SetWindowPlacement(hwnd, ref placement))
        {
            throw new InvalidOperationException($"SetWindowPlacement failed for 0x{hwnd:X}");
        }
    }

    private static string GetWindowTitle(nint hwnd)
    {
        // A length of 0 covers both an empty title and an error, and both give an empty string;
        // the buffer adds one slot for the terminating null.
        var length = GetWindowTextLength(hwnd);
        if (length <= 0)
        {
            return string.Empty;
        }

        var builder = new StringBuilder(length + 1);
        GetWindowText(hwnd, builder, builder.Capacity);
        return builder.ToString();
    }

    private static string GetClassName(nint hwnd)
    {
        var builder = new StringBuilder(256);
        // The call's result is not checked, so on failure the builder stays empty; names longer
        // than 256 characters are cut.
        NativeMethods.GetClassName(hwnd, builder, builder.Capacity);
        return builder.ToString();
    }
}
