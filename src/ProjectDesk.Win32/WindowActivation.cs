/*
 * Forces a window to the front, and finds a dialog that may be blocking a set of owner windows.
 * BringToForeground restores or shows the window, joins this thread's input to the foreground and
 * target threads, calls SetForegroundWindow, then detaches whatever it joined.
 * FindRelatedModalDialog first tries each owner's enabled popup. It then scans the top-level
 * windows of the owners' processes for a known dialog class or, while some owner is disabled, any
 * other visible window.
 */
using System.Runtime.InteropServices;
using static ProjectDesk.Win32.NativeMethods;

namespace ProjectDesk.Win32;

/// <summary>
/// Brings a window to the foreground.
///
/// Windows blocks background processes from calling SetForegroundWindow,
/// so a plain call can silently fail.
/// Standard trick: AllowSetForegroundWindow for every process, restore or show the
/// window, then AttachThreadInput to the foreground and target threads so the
/// foreground-lock permission transfers to ours, and finally SetForegroundWindow.
/// </summary>
public static class WindowActivation
{
    /// <summary>
    /// GetWindow command that returns the enabled popup owned by a window, or the window itself
    /// when it has none.
    /// </summary>
    private const uint GW_ENABLEDPOPUP = 6;

    public static void BringToForeground(nint hwnd)
    {
        if (hwnd == 0 || !IsWindow(hwnd))
        {
            return;
        }

        try
        {
            AllowSetForegroundWindow(-1); // ASFW_ANY (0xFFFFFFFF)
            if (IsIconic(hwnd))
            {
                ShowWindow(hwnd, SW_RESTORE);
            }
            else
            {
                ShowWindow(hwnd, SW_SHOW);
            }

            var foreground = GetForegroundWindow();
            var targetThread = GetWindowThreadProcessId(hwnd, out _);
            // The thread id of the current foreground window, or zero when there is none.
            var foregroundThread = foreground == 0 ? 0u : GetWindowThreadProcessId(foreground, out _);
            var currentThread = GetCurrentThreadId();

            var attachedForegroundThread = false;
            var attachedTargetThread = false;
            try
            {
                // Sharing input with the foreground thread lets the later SetForegroundWindow be
                // accepted; a thread is never joined to itself.
                if (foregroundThread != 0 && foregroundThread != currentThread)
                {
                    attachedForegroundThread = AttachThreadInput(currentThread, foregroundThread, true);
                }

                // Skipped when the target runs on the foreground thread, since that input is
                // already shared.
                if (targetThread != 0 && targetThread != currentThread && targetThread != foregroundThread)
                {
                    attachedTargetThread = AttachThreadInput(currentThread, targetThread, true);
                }

                SetForegroundWindow(hwnd);
            }
            finally
            {
                // Only successful attachments are undone, target first and then foreground, so a
                // failed AttachThreadInput never leads to a detach.
                if (attachedTargetThread)
                {
                    AttachThreadInput(currentThread, targetThread, false);
                }

                if (attachedForegroundThread)
                {
                    AttachThreadInput(currentThread, foregroundThread, false);
                }
            }
        }
        catch
        {
            // If any step after the handle check throws, a plain SetForegroundWindow is still
            // tried and its own exceptions are swallowed.
            try { SetForegroundWindow(hwnd); } catch { }
        }
    }

    public static nint FindRelatedModalDialog(IEnumerable<nint> ownerHwnds)
    {
        // Null handles, dead windows and duplicates are dropped first; if none remain, the result
        // is 0.
        var owners = ownerHwnds
            .Where(h => h != 0 && IsWindow(h))
            .Distinct()
            .ToArray();
        if (owners.Length == 0)
        {
            return 0;
        }

        foreach (var owner in owners)
        {
            var owned = GetWindow(owner, GW_ENABLEDPOPUP);
            // The owned != owner test discards the self-handle GW_ENABLEDPOPUP returns when there
            // is no popup; the first visible popup, in owner order, wins.
            if (owned != 0 && owned != owner && IsWindowVisible(owned))
            {
                return owned;
            }
        }

        var pids = new HashSet<uint>();
        foreach (var owner in owners)
        {
            GetWindowThreadProcessId(owner, out var processId);
            if (processId != 0)
            {
                pids.Add(processId);
            }
        }

        nint found = 0;
        // EnumWindows walks top-level windows in Z order. Owners and windows of other processes
        // are skipped, and returning false stops the walk at the first hit, which is kept in
        // found.
        EnumWindows(
            (hwnd, _) =>
            {
                if (found != 0 || !IsWindowVisible(hwnd))
                {
                    return true;
                }

                GetWindowThreadProcessId(hwnd, out var processId);
                if (!pids.Contains(processId) || owners.Contains(hwnd))
                {
                    return true;
                }

                var className = GetClassName(hwnd);
                if (className is "#32770" or "Xaml_WindowedPopupClass" or "Windows.UI.Core.CoreWindow")
                {
                    found = hwnd;
                    return false;
                }

                // With any owner disabled, any other visible window of those processes is taken,
                // whatever its class; for example, a visible tool window of the same process that
                // is higher in Z order is returned.
                foreach (var owner in owners)
                {
                    if (IsWindow(owner) && !IsWindowEnabled(owner))
                    {
                        found = hwnd;
                        return false;
                    }
                }

                return true;
            },
            0);

        return found;
    }

    private static string GetClassName(nint hwnd)
    {
        var buffer = new System.Text.StringBuilder(256);
        // Names longer than the 256-character buffer are cut, and a failed call yields an empty
        // string.
        return NativeMethods.GetClassName(hwnd, buffer, buffer.Capacity) <= 0 ? string.Empty : buffer.ToString();
    }
}
