/*
 * Provides live implementations of the clock and window abstractions, plus a test clock whose time
 * can be set. WindowService passes each call to the Win32 WindowEnumerator and turns its
 * WindowInfo records into AdapterWindowInfo through one shared mapping.
 */
using ProjectDesk.Adapters.Abstractions;
using ProjectDesk.Infrastructure.Sqlite;
using ProjectDesk.Win32;

namespace ProjectDesk.Application.Services;

/// <summary>Real <see cref="ISystemClock"/> using UTC wall time.</summary>
public sealed class SystemClock : ISystemClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}

/// <summary>Test <see cref="ISystemClock"/> with settable time.</summary>
public sealed class FakeSystemClock : ISystemClock
{
    public FakeSystemClock(DateTimeOffset utcNow) => UtcNow = utcNow;

    public DateTimeOffset UtcNow { get; set; }

    /// <summary>
    /// Adds the delta to the current time, so a negative delta moves the fake time backwards.
    /// </summary>
    public void Advance(TimeSpan delta) => UtcNow += delta;
}

/// <summary>Real window service backed by the Win32 layer.</summary>
public sealed class WindowService : IWindowService
{
    public IReadOnlyList<AdapterWindowInfo> EnumerateManageableWindows()
    {
        // Drops windows titled exactly "WorkspaceRestore Overlay" with an ordinal, case-sensitive
        // match, so that window is never listed; the array fixes the result at the moment of the
        // call.
        return WindowEnumerator.EnumerateTopLevelWindows()
            .Where(w => !string.Equals(w.Title, "WorkspaceRestore Overlay", StringComparison.Ordinal))
            .Select(ToAdapterInfo)
            .ToArray();
    }

    public AdapterWindowInfo? GetWindow(nint hwnd)
    {
        var window = WindowEnumerator.GetWindowInfo(hwnd);
        // A null lookup is returned unchanged rather than mapped.
        return window is null ? null : ToAdapterInfo(window);
    }

    public bool IsManageableWindow(nint hwnd) => WindowEnumerator.IsManageableWindow(hwnd);

    public ProjectDesk.Win32.WindowPlacementInfo GetPlacement(nint hwnd) => WindowEnumerator.GetPlacement(hwnd);

    public void SetPlacement(nint hwnd, ProjectDesk.Win32.WindowPlacementInfo placement) =>
        WindowEnumerator.SetPlacement(hwnd, placement);

    private static AdapterWindowInfo ToAdapterInfo(WindowInfo window) =>
        new(window.Hwnd, window.Title, window.ClassName, window.ProcessId, window.ProcessName,
            window.ExecutablePath, window.Left, window.Top, window.Width, window.Height,
            window.IsMaximized, window.IsMinimized);
}
