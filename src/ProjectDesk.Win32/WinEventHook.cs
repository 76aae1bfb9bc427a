/*
 * Registers a single out-of-context WinEvent hook and re-raises the events it wants as
 * WinEventReceived(eventType, hwnd). The constructor installs the hook and throws if Windows
 * refuses it, and Dispose removes it once. The native hook covers every event id between the
 * smallest and largest tracked ones, so OnWinEvent drops the extra ids and any notification about
 * a part of a window rather than the window itself.
 */
using static ProjectDesk.Win32.NativeMethods;

namespace ProjectDesk.Win32;

/// <summary>
/// Subscribes to out-of-context WinEvents for window lifecycle and state changes.
/// </summary>
public sealed class WinEventHook : IDisposable
{
    /// <summary>
    /// The set is used twice: its Min and Max bound the hook range, and Contains rejects untracked
    /// ids that fall inside that range.
    /// </summary>
    private static readonly HashSet<uint> TrackedEvents =
    [
        EVENT_SYSTEM_FOREGROUND,
        EVENT_SYSTEM_MINIMIZESTART,
        EVENT_SYSTEM_MINIMIZEEND,
        EVENT_OBJECT_CREATE,
        EVENT_OBJECT_DESTROY,
        EVENT_OBJECT_SHOW,
        EVENT_OBJECT_HIDE,
        EVENT_OBJECT_LOCATIONCHANGE,
        EVENT_OBJECT_NAMECHANGE,
    ];

    /// <summary>
    /// Held in a field so the delegate stays reachable for as long as native code holds a pointer
    /// to it; a delegate held only in a local could be collected while the hook is still live.
    /// </summary>
    private readonly WinEventProc _callback;
    private nint _hook;
    private bool _disposed;

    public event Action<uint, nint>? WinEventReceived;

    public WinEventHook()
    {
        _callback = OnWinEvent;
        var min = TrackedEvents.Min();
        var max = TrackedEvents.Max();

        _hook = SetWinEventHook(
            min,
            max,
            0,
            _callback,
            0,
            0,
            WINEVENT_OUTOFCONTEXT | WINEVENT_SKIPOWNPROCESS);

        if (_hook == 0)
        {
            throw new InvalidOperationException("SetWinEventHook failed.");
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (_hook != 0)
        {
            UnhookWinEvent(_hook);
            _hook = 0;
        }

        GC.SuppressFinalize(this);
    }

    private void OnWinEvent(nint hWinEventHook, uint eventType, nint hwnd, int idObject, int idChild, uint dwEventThread, uint dwmsEventTime)
    {
        if (hwnd == 0)
        {
            return;
        }

        if (!TrackedEvents.Contains(eventType))
        {
            return;
        }

        // Object events also fire for parts of a window, such as its client area or scrollbars, so
        // only those whose idObject is OBJID_WINDOW pass.
        if (IsObjectEvent(eventType) && idObject != OBJID_WINDOW)
        {
            return;
        }

        WinEventReceived?.Invoke(eventType, hwnd);
    }

    private static bool IsObjectEvent(uint eventType)
        => eventType is EVENT_OBJECT_CREATE or EVENT_OBJECT_DESTROY or EVENT_OBJECT_SHOW or EVENT_OBJECT_HIDE or EVENT_OBJECT_LOCATIONCHANGE or EVENT_OBJECT_NAMECHANGE;
}
