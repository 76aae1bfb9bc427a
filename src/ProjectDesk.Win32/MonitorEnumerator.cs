/*
 * Lists the monitors attached to the desktop with their geometry, DPI and resolved identity, and
 * finds which one holds a given window. Enumerate lets EnumDisplayMonitors call a callback per
 * monitor that reads its rectangles and GDI name, asks for DPI and calls
 * DisplayDeviceIdentity.Resolve. MatchByWindow enumerates afresh, then tries the nearest monitor
 * Windows reports by device name, then the window's center point, and finally the primary monitor.
 */
using System.Runtime.InteropServices;

namespace ProjectDesk.Win32;

public static class MonitorEnumerator
{
    public static IReadOnlyList<MonitorInfo> Enumerate()
    {
        var list = new List<MonitorInfo>();
        // Off Windows there is no user32 to enumerate, and so no monitor.
        if (!OperatingSystem.IsWindows()) return list;

        // Returning true continues enumeration; monitors whose info cannot be read are skipped
        // instead of stopping it.
        NativeMethods.MonitorEnumProc callback = (IntPtr hMonitor, IntPtr _, ref NativeMethods.RECT _, IntPtr _) =>
        {
            var mi = new NativeMethods.MONITORINFOEX
            {
                cbSize = Marshal.SizeOf<NativeMethods.MONITORINFOEX>(),
                szDevice = string.Empty
            };

            if (!NativeMethods.GetMonitorInfo(hMonitor, ref mi))
                return true;

            // 96 stays as the default when GetDpiForMonitor throws; type 0 requests effective DPI.
            uint dpiX = 96, dpiY = 96;
            try { NativeMethods.GetDpiForMonitor(hMonitor, 0, out dpiX, out dpiY); }
            catch { /* non-critical */ }

            // Resolve walks all adapters again for each monitor, so enumeration cost grows with
            // monitor count.
            var identity = DisplayDeviceIdentity.Resolve(mi.szDevice);

            // FriendlyName falls back to the GDI device name, so it is never null here; flag 0x1
            // marks the primary monitor.
            list.Add(new MonitorInfo(
                DeviceName: mi.szDevice,
                IsPrimary: (mi.dwFlags & 0x1) != 0,
                Left: mi.rcMonitor.Left, Top: mi.rcMonitor.Top,
                Width: mi.rcMonitor.Width, Height: mi.rcMonitor.Height,
                WorkLeft: mi.rcWork.Left, WorkTop: mi.rcWork.Top,
                WorkWidth: mi.rcWork.Width, WorkHeight: mi.rcWork.Height,
                DpiX: dpiX, DpiY: dpiY,
                DevicePath: identity.DevicePath,
                DeviceInstanceId: identity.DeviceInstanceId,
                FriendlyName: identity.FriendlyName ?? mi.szDevice,
                Manufacturer: identity.Manufacturer,
                Model: identity.Model,
                SerialNumber: identity.SerialNumber,
                EdidHash: identity.EdidHash,
                ConnectorId: identity.ConnectorId,
                OrientationDegrees: identity.OrientationDegrees));
            return true;
        };

        NativeMethods.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, callback, IntPtr.Zero);
        return list;
    }

    /// <summary>
    /// Returns null only when enumeration finds no monitor.
    /// </summary>
    public static MonitorInfo? MatchByWindow(IntPtr hwnd)
    {
        var monitors = Enumerate();
        if (monitors.Count == 0) return null;

        const uint MONITOR_DEFAULTTONEAREST = 0x00000002;
        // MONITOR_DEFAULTTONEAREST makes Windows pick the closest monitor even for a window that
        // is off screen.
        var hmon = NativeMethods.MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
        if (hmon != IntPtr.Zero)
        {
            var mi = new NativeMethods.MONITORINFOEX
            {
                cbSize = Marshal.SizeOf<NativeMethods.MONITORINFOEX>(),
                szDevice = string.Empty
            };
            if (NativeMethods.GetMonitorInfo(hmon, ref mi))
            {
                var byDevice = monitors.FirstOrDefault(m =>
                    string.Equals(m.DeviceName, mi.szDevice, StringComparison.OrdinalIgnoreCase));
                if (byDevice is not null) return byDevice;
            }
        }

        // Fallback via window rect geometry.
        if (!NativeMethods.GetWindowRect(hwnd, out var wr))
            return monitors.FirstOrDefault(m => m.IsPrimary);

        // Center uses integer division: Left 100 and Width 801 give cx 500. Bounds are half-open,
        // so with monitors at 0–1920 and 1920–3840, cx 1920 falls on the second; with no hit the
        // primary is returned.
        var cx = wr.Left + wr.Width / 2;
        var cy = wr.Top + wr.Height / 2;
        return monitors.FirstOrDefault(m =>
            cx >= m.Left && cx < m.Left + m.Width &&
            cy >= m.Top && cy < m.Top + m.Height)
            ?? monitors.FirstOrDefault(m => m.IsPrimary);
    }
}
