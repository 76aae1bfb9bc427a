/*
 * Declares P/Invoke bindings to user32, kernel32 and shcore for WinEvent hooks, window state and
 * placement, hotkeys, message pumping, process image names, monitor enumeration and the
 * DisplayConfig queries. Most structs begin with a size field (cbSize, length, cb or header.size),
 * which the caller sets before the call. DisplayConfig reads run in order:
 * GetDisplayConfigBufferSizes sizes the arrays, QueryDisplayConfig fills them, then each path's
 * adapterId and id go into a request header for DisplayConfigGetDeviceInfo. A delegate passed as a
 * callback must stay referenced for as long as native code may call it.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ProjectDesk.Win32;

/// <summary>
/// user32, kernel32 and shcore declarations used by the Win32 helpers and the app; string
/// functions bind to their W entry points.
/// </summary>
public static partial class NativeMethods
{
    /// <summary>
    /// Event IDs for the eventMin and eventMax bounds of SetWinEventHook; passing one ID as both
    /// bounds hooks that event alone, while a range such as 0x8000 to 0x800C also delivers every ID
    /// between them, including ones not declared here.
    /// </summary>
    public const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    public const uint EVENT_SYSTEM_MINIMIZESTART = 0x0016;
    public const uint EVENT_SYSTEM_MINIMIZEEND = 0x0017;
    public const uint EVENT_OBJECT_CREATE = 0x8000;
    public const uint EVENT_OBJECT_DESTROY = 0x8001;
    public const uint EVENT_OBJECT_SHOW = 0x8002;
    public const uint EVENT_OBJECT_HIDE = 0x8003;
    public const uint EVENT_OBJECT_LOCATIONCHANGE = 0x800B;
    public const uint EVENT_OBJECT_NAMECHANGE = 0x800C;
    /// <summary>
    /// WINEVENT_OUTOFCONTEXT is zero, so it only states the default: the callback runs in this
    /// process on the thread that set the hook, and that thread must pump messages for callbacks to
    /// arrive. Flags are combined with OR.
    /// </summary>
    public const uint WINEVENT_OUTOFCONTEXT = 0x0000;
    public const uint WINEVENT_SKIPOWNPROCESS = 0x0002;
    /// <summary>
    /// Value of idObject when an event concerns the window itself and not a child object inside it;
    /// callbacks compare against it to ignore caret, cursor and control events.
    /// </summary>
    public const int OBJID_WINDOW = 0;

    /// <summary>
    /// ShowWindow commands, also the values seen in WINDOWPLACEMENT.showCmd; SW_RESTORE returns a
    /// minimized or maximized window to its normal size and position.
    /// </summary>
    public const int SW_SHOWMINIMIZED = 2;
    public const int SW_SHOWMAXIMIZED = 3;
    public const int SW_SHOW = 5;
    public const int SW_RESTORE = 9;

    /// <summary>
    /// Index for GetWindowLongPtr/SetWindowLongPtr; the extended style bits below are ORed into the
    /// value read and written back. WS_EX_LAYERED together with WS_EX_TRANSPARENT lets mouse input
    /// pass through the window.
    /// </summary>
    public const int GWL_EXSTYLE = -20;
    public const int WS_EX_TRANSPARENT = 0x00000020;
    public const int WS_EX_TOOLWINDOW = 0x00000080;
    public const int WS_EX_LAYERED = 0x00080000;
    public const int WS_EX_NOACTIVATE = 0x08000000;

    /// <summary>
    /// Passed as hWndInsertAfter to SetWindowPos; with SWP_NOSIZE | SWP_NOMOVE only the z-order
    /// changes, and SWP_NOACTIVATE keeps focus where it was.
    /// </summary>
    public const nint HWND_TOPMOST = -1;
    public const uint SWP_NOSIZE = 0x0001;
    public const uint SWP_NOMOVE = 0x0002;
    public const uint SWP_NOACTIVATE = 0x0010;
    public const uint SWP_SHOWWINDOW = 0x0040;

    /// <summary>
    /// RegisterHotKey posts WM_HOTKEY with the hotkey id in wParam; MOD_NOREPEAT stops repeats
    /// while the keys are held. WM_CLOSE, when posted, asks the window to close the way its close
    /// button does, and the window may refuse.
    /// </summary>
    public const int WM_HOTKEY = 0x0312;
    public const uint WM_CLOSE = 0x0010;
    public const uint MOD_NOREPEAT = 0x4000;
    public const uint PM_REMOVE = 0x0001;
    /// <summary>
    /// Access right enough for QueryFullProcessImageName and granted for more processes than full
    /// query access; the handle must go back through CloseHandle.
    /// </summary>
    public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    /// <summary>
    /// Values for DISPLAYCONFIG_DEVICE_INFO_HEADER.type; each one pairs with the
    /// DisplayConfigGetDeviceInfo overload taking the matching request struct.
    /// </summary>
    public const uint DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME = 1;
    public const uint DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME = 2;
    public const uint DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_BASE_TYPE = 6;

    /// <summary>
    /// Signature of the WinEvent callback; hwnd is zero for events not tied to a window, and
    /// idObject tells window events from child-object events.
    /// </summary>
    public delegate void WinEventProc(nint hWinEventHook, uint eventType, nint hwnd, int idObject, int idChild, uint dwEventThread, uint dwmsEventTime);

    public delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    public delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdcMonitor, ref RECT lprcMonitor, IntPtr dwData);

    /// <summary>
    /// Right and Bottom lie just outside the rectangle, so Width is a plain difference: Left 100
    /// and Right 1380 give 1280.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public readonly int Width => Right - Left;
        public readonly int Height => Bottom - Top;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WINDOWPLACEMENT
    {
        /// <summary>
        /// Must be set to the struct's marshaled size before GetWindowPlacement or
        /// SetWindowPlacement, or the call fails.
        /// </summary>
        public int length;
        public int flags;
        public int showCmd;
        public POINT ptMinPosition;
        public POINT ptMaxPosition;
        /// <summary>
        /// Given in workspace coordinates, which are offset by docked toolbars on the monitor and
        /// so can differ from screen coordinates.
        /// </summary>
        public RECT rcNormalPosition;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MONITORINFOEX
    {
        /// <summary>
        /// Set to the size of this struct, not of plain MONITORINFO, so that szDevice is filled in.
        /// </summary>
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDevice;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DISPLAY_DEVICE
    {
        /// <summary>
        /// Set to the struct size before each EnumDisplayDevices call; iDevNum counts up from 0
        /// until the call returns false.
        /// </summary>
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceString;
        public uint StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceKey;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSG
    {
        /// <summary>
        /// Filled by PeekMessage and passed unchanged to TranslateMessage and DispatchMessage.
        /// </summary>
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public POINT pt;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LUID
    {
        /// <summary>
        /// Adapter identifier; with the source or target id it names one display output, so both
        /// parts must match when comparing.
        /// </summary>
        public uint LowPart;
        public int HighPart;
    }

    public enum DISPLAYCONFIG_ROTATION : uint
    {
        /// <summary>
        /// ROTATE90 and ROTATE270 mean the output's width and height are swapped relative to the
        /// source mode.
        /// </summary>
        DISPLAYCONFIG_ROTATION_ROTATE90 = 2,
        DISPLAYCONFIG_ROTATION_ROTATE180 = 3,
        DISPLAYCONFIG_ROTATION_ROTATE270 = 4,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_RATIONAL
    {
        /// <summary>
        /// The rate is Numerator / Denominator in hertz: 60000 / 1001 gives about 59.94.
        /// </summary>
        public uint Numerator;
        public uint Denominator;
    }

    /// <summary>
    /// modeInfoIdx is a union with the clone group and source mode indexes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_PATH_SOURCE_INFO
    {
        /// <summary>
        /// adapterId and id are copied into the request header to ask for the source's GDI device
        /// name.
        /// </summary>
        public LUID adapterId;
        public uint id;
        public uint modeInfoIdx;
        public uint statusFlags;
    }

    /// <summary>
    /// targetAvailable is a Win32 BOOL, kept as int so path arrays stay blittable and are written
    /// in place by QueryDisplayConfig.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_PATH_TARGET_INFO
    {
        /// <summary>
        /// adapterId and id identify the target for the target-name and base-type requests.
        /// </summary>
        public LUID adapterId;
        public uint id;
        public uint modeInfoIdx;
        public uint outputTechnology;
        public DISPLAYCONFIG_ROTATION rotation;
        public uint scaling;
        public DISPLAYCONFIG_RATIONAL refreshRate;
        public uint scanLineOrdering;
        /// <summary>
        /// Nonzero when a monitor is present on this target.
        /// </summary>
        public int targetAvailable;
        public uint statusFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_PATH_INFO
    {
        /// <summary>
        /// One path joins a source (what the desktop draws) to a target (the connector and monitor
        /// it is shown on).
        /// </summary>
        public DISPLAYCONFIG_PATH_SOURCE_INFO sourceInfo;
        public DISPLAYCONFIG_PATH_TARGET_INFO targetInfo;
        public uint flags;
    }

    /// <summary>
    /// The target, source and desktop-image mode union is read by no caller, so it is kept as
    /// its raw 48 bytes after the header (64 bytes in all).
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 64)]
    public struct DISPLAYCONFIG_MODE_INFO
    {
        /// <summary>
        /// infoType says which union member the entry holds; id and adapterId identify the source
        /// or target it belongs to. The 64-byte size keeps the element stride of the array equal to
        /// the native one.
        /// </summary>
        [FieldOffset(0)] public uint infoType;
        [FieldOffset(4)] public uint id;
        [FieldOffset(8)] public LUID adapterId;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_DEVICE_INFO_HEADER
    {
        /// <summary>
        /// size must be the marshaled size of the whole request struct, not of this header, and
        /// type must match that struct.
        /// </summary>
        public uint type;
        public uint size;
        public LUID adapterId;
        public uint id;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DISPLAYCONFIG_SOURCE_DEVICE_NAME
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string viewGdiDeviceName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DISPLAYCONFIG_TARGET_DEVICE_NAME
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        public uint flags;
        public uint outputTechnology;
        public ushort edidManufactureId;
        public ushort edidProductCodeId;
        public uint connectorInstance;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string monitorFriendlyDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string monitorDevicePath;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_TARGET_BASE_TYPE
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        /// <summary>
        /// The underlying connector type, which can differ from outputTechnology when that field
        /// reports a virtual or indirect connection.
        /// </summary>
        public uint baseOutputTechnology;
    }

    /// <summary>
    /// Returns zero on failure; hmodWinEventProc is zero for an out-of-context hook, and idProcess
    /// or idThread of zero means all processes or threads.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint hmodWinEventProc, WinEventProc pfnWinEventProc, uint idProcess, uint idThread, uint dwFlags);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnhookWinEvent(nint hWinEventHook);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsWindow(nint hWnd);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsWindowEnabled(nint hWnd);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsZoomed(nint hWnd);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ShowWindow(nint hWnd, int nCmdShow);

    /// <summary>
    /// Lets the given process call SetForegroundWindow, which Windows otherwise restricts for
    /// processes that are not in the foreground.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool AllowSetForegroundWindow(int dwProcessId);

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll", EntryPoint = "PostMessageW", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool PostMessage(nint hWnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// Returns the window's thread id and writes its process id; the thread id feeds
    /// AttachThreadInput and the process id feeds OpenProcess.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    [DllImport("kernel32.dll", ExactSpelling = true)]
    public static extern uint GetCurrentThreadId();

    /// <summary>
    /// Attaching shares input state between the two threads; each attach with true needs a matching
    /// call with false afterwards.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, [MarshalAs(UnmanagedType.Bool)] bool fAttach);

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern nint GetWindow(nint hWnd, uint uCmd);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);

    /// <summary>
    /// Returns the number of characters copied; nMaxCount should not exceed the StringBuilder
    /// capacity.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern int GetClassName(nint hWnd, StringBuilder lpClassName, int nMaxCount);

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern nint GetShellWindow();

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetWindowRect(nint hWnd, out RECT lpRect);

    /// <summary>
    /// The length excludes the terminating null, so a buffer for GetWindowText needs one more
    /// character.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowTextLengthW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern int GetWindowTextLength(nint hWnd);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern int GetWindowText(nint hWnd, StringBuilder lpString, int nMaxCount);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetWindowPlacement(nint hWnd, ref WINDOWPLACEMENT lpwndpl);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetWindowPlacement(nint hWnd, ref WINDOWPLACEMENT lpwndpl);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetCursorPos(out POINT lpPoint);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

    /// <summary>
    /// GetWindowLongPtrW exists only in 64-bit user32; in a 32-bit process it is a macro for
    /// GetWindowLongW, which is called instead.
    /// </summary>
    public static nint GetWindowLongPtr(nint hWnd, int nIndex)
        => IntPtr.Size == 8 ? GetWindowLongPtr64(hWnd, nIndex) : GetWindowLong32(hWnd, nIndex);

    /// <summary>
    /// Same split as GetWindowLongPtr: SetWindowLongW in a 32-bit process.
    /// </summary>
    public static nint SetWindowLongPtr(nint hWnd, int nIndex, nint dwNewLong)
        => IntPtr.Size == 8 ? SetWindowLongPtr64(hWnd, nIndex, dwNewLong) : SetWindowLong32(hWnd, nIndex, (int)dwNewLong);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW", ExactSpelling = true)]
    private static extern nint GetWindowLongPtr64(nint hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW", ExactSpelling = true)]
    private static extern int GetWindowLong32(nint hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", ExactSpelling = true)]
    private static extern nint SetWindowLongPtr64(nint hWnd, int nIndex, nint dwNewLong);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW", ExactSpelling = true)]
    private static extern int SetWindowLong32(nint hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnregisterHotKey(nint hWnd, int id);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumProc lpfnEnum, IntPtr dwData);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFOEX lpmi);

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

    /// <summary>
    /// Returns an HRESULT; dpiType 0 is MDT_EFFECTIVE_DPI.
    /// </summary>
    [DllImport("shcore.dll", ExactSpelling = true)]
    public static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

    /// <summary>
    /// Returns zero on failure, as with protected processes or insufficient rights.
    /// </summary>
    [DllImport("kernel32.dll", ExactSpelling = true)]
    public static extern nint OpenProcess(uint dwDesiredAccess, [MarshalAs(UnmanagedType.Bool)] bool bInheritHandle, uint dwProcessId);

    /// <summary>
    /// lpdwSize goes in as the buffer capacity in characters and comes back as the characters
    /// written, without the null.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool QueryFullProcessImageName(nint hProcess, uint dwFlags, StringBuilder lpExeName, ref int lpdwSize);

    [DllImport("kernel32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CloseHandle(nint hObject);

    /// <summary>
    /// Returns false at once when no message matches, without waiting; with PM_REMOVE the message
    /// is taken off the queue.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "PeekMessageW", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool PeekMessage(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool TranslateMessage(ref MSG lpMsg);

    [DllImport("user32.dll", EntryPoint = "DispatchMessageW", ExactSpelling = true)]
    public static extern nint DispatchMessage(ref MSG lpMsg);

    [DllImport("user32.dll", EntryPoint = "EnumDisplayDevicesW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EnumDisplayDevices(string? lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

    /// <summary>
    /// Returns a Win32 error code, zero on success; the counts size the arrays handed to
    /// QueryDisplayConfig.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern int GetDisplayConfigBufferSizes(uint flags, out uint numPathArrayElements, out uint numModeInfoArrayElements);

    /// <summary>
    /// Writes the real counts back, which may be smaller than the arrays; if the configuration grew
    /// since the sizes were read it returns ERROR_INSUFFICIENT_BUFFER and the query is repeated.
    /// currentTopologyId stays zero unless QDC_DATABASE_CURRENT is in flags.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern int QueryDisplayConfig(
        uint flags,
        ref uint numPathArrayElements,
        [Out] DISPLAYCONFIG_PATH_INFO[] pathArray,
        ref uint numModeInfoArrayElements,
        [Out] DISPLAYCONFIG_MODE_INFO[] modeInfoArray,
        IntPtr currentTopologyId);

    /// <summary>
    /// The overload is chosen by the request struct type; each returns a Win32 error code and fills
    /// the struct in place.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_SOURCE_DEVICE_NAME requestPacket);

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_TARGET_DEVICE_NAME requestPacket);

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_TARGET_BASE_TYPE requestPacket);
}
