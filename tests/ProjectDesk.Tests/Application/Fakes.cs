/*
 * Holds in-memory IWindowService and IVirtualDesktopService implementations for the application
 * tests. One keeps top-level windows by handle with their rectangle and state, and the other keeps
 * ordered desktops, each window's desktop and a pin set. Tests seed them through Add, PutWindow
 * and AddDesktop, code under test reads and writes through the interfaces, and the Placements and
 * Moves lists record each write in order. Each class takes its own lock around its collections.
 */
using ProjectDesk.Adapters.Abstractions;
using ProjectDesk.Application.Services;
using ProjectDesk.Infrastructure.VirtualDesktop.Abstractions;
using ProjectDesk.Win32;

namespace ProjectDesk.Tests.Application;

/// <summary>
/// In-memory desktop of top-level windows. SetPlacement moves the window it names, so a later
/// GetWindow/Enumerate sees the new rectangle.
/// </summary>
public sealed class FakeWindowService : IWindowService
{
    private readonly object _gate = new();
    private readonly Dictionary<nint, AdapterWindowInfo> _windows = new();

    /// <summary>Every SetPlacement call, in order.</summary>
    public List<(nint Hwnd, WindowPlacementInfo Placement)> Placements { get; } = new();

    /// <summary>Adds or replaces a window; a null executable path is what Win32 gives for an unreadable process.</summary>
    public AdapterWindowInfo Add(nint hwnd, string title, string processName, string? executablePath,
        int left = 100, int top = 100, int width = 800, int height = 600, string className = "FakeWindow", uint? processId = null)
    {
        // The process id defaults to the handle, so windows get distinct processes unless a test
        // passes one, as it does for a window opened by a launch. The null-forgiving operator lets
        // a null path be stored as given.
        var window = new AdapterWindowInfo(hwnd, title, className, processId ?? (uint)hwnd, processName, executablePath!,
            left, top, width, height, false, false);
        lock (_gate) _windows[hwnd] = window;
        return window;
    }

    public void Remove(nint hwnd)
    {
        lock (_gate) _windows.Remove(hwnd);
    }

    public IReadOnlyList<AdapterWindowInfo> EnumerateManageableWindows()
    {
        // Sorted by handle so enumeration order, and thus which window is met first, is the same
        // on every run.
        lock (_gate) return _windows.Values.OrderBy(w => w.Hwnd).ToArray();
    }

    public AdapterWindowInfo GetWindow(nint hwnd)
    {
        // Returns null for an unknown handle despite the non-null return type, and GetPlacement
        // turns that null into an exception.
        lock (_gate) return _windows.GetValueOrDefault(hwnd)!;
    }

    public bool IsManageableWindow(nint hwnd)
    {
        lock (_gate) return _windows.ContainsKey(hwnd);
    }

    public WindowPlacementInfo GetPlacement(nint hwnd)
    {
        var w = GetWindow(hwnd) ?? throw new InvalidOperationException($"No window 0x{hwnd:X}");
        // Maximized wins over minimized, and otherwise the show command is 1, the normal state.
        // The rectangle is left, top, right, bottom, so left 40 with width 800 gives right 840.
        var showCmd = w.IsMaximized ? NativeMethods.SW_SHOWMAXIMIZED : w.IsMinimized ? NativeMethods.SW_SHOWMINIMIZED : 1;
        return new WindowPlacementInfo(showCmd, 0, w.Left, w.Top, w.Left + w.Width, w.Top + w.Height, -1, -1, -1, -1);
    }

    public void SetPlacement(nint hwnd, WindowPlacementInfo placement)
    {
        lock (_gate)
        {
            if (!_windows.TryGetValue(hwnd, out var w))
                throw new InvalidOperationException($"No window 0x{hwnd:X}");
            Placements.Add((hwnd, placement));
            // Only geometry and show flags change; title, process and class carry over from the
            // old record.
            _windows[hwnd] = w with
            {
                Left = placement.NormalLeft,
                Top = placement.NormalTop,
                Width = placement.NormalWidth,
                Height = placement.NormalHeight,
                IsMaximized = placement.IsMaximized,
                IsMinimized = placement.IsMinimized,
            };
        }
    }
}

/// <summary>In-memory virtual desktops: ordered desktops, the desktop of each window, pins.</summary>
public sealed class FakeVirtualDesktopService : IVirtualDesktopService
{
    private readonly object _gate = new();
    private readonly List<VirtualDesktopInfo> _desktops = new();
    private readonly Dictionary<nint, Guid> _windowDesktops = new();
    private readonly HashSet<nint> _pinned = new();

    public Guid? CurrentDesktopId { get; set; }

    /// <summary>Every MoveWindowAsync call, in order.</summary>
    public List<(nint Hwnd, Guid DesktopId)> Moves { get; } = new();

    public VirtualDesktopInfo AddDesktop(string name, Guid? id = null)
    {
        lock (_gate)
        {
            // A desktop's index is its position in add order. The first desktop added becomes
            // current unless a test already set CurrentDesktopId.
            var desktop = new VirtualDesktopInfo(id ?? Guid.NewGuid(), name, _desktops.Count, null);
            _desktops.Add(desktop);
            CurrentDesktopId ??= desktop.Id;
            return desktop;
        }
    }

    public void PutWindow(nint hwnd, Guid desktopId)
    {
        lock (_gate) _windowDesktops[hwnd] = desktopId;
    }

    public Task<IReadOnlyList<VirtualDesktopInfo>> GetDesktopsAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate) return Task.FromResult<IReadOnlyList<VirtualDesktopInfo>>(_desktops.ToArray());
    }

    public Task<Guid?> GetCurrentDesktopIdAsync(CancellationToken cancellationToken = default) => Task.FromResult(CurrentDesktopId);

    public Task<Guid?> GetDesktopIdForWindowAsync(nint hwnd, CancellationToken cancellationToken = default)
    {
        // A window never put on a desktop reports null rather than the current desktop.
        lock (_gate) return Task.FromResult(_windowDesktops.TryGetValue(hwnd, out var id) ? id : (Guid?)null);
    }

    /// <summary>
    /// A pinned window counts as current wherever it sits. An unplaced window matches only while
    /// CurrentDesktopId is also null.
    /// </summary>
    public async Task<bool> IsWindowOnCurrentDesktopAsync(nint hwnd, CancellationToken cancellationToken = default)
        => await IsWindowPinnedAsync(hwnd, cancellationToken) || await GetDesktopIdForWindowAsync(hwnd, cancellationToken) == CurrentDesktopId;

    public Task<bool> IsWindowPinnedAsync(nint hwnd, CancellationToken cancellationToken = default)
    {
        lock (_gate) return Task.FromResult(_pinned.Contains(hwnd));
    }

    public Task SetWindowPinnedAsync(nint hwnd, bool pinned, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            if (pinned) _pinned.Add(hwnd); else _pinned.Remove(hwnd);
        }
        return Task.CompletedTask;
    }

    public Task MoveWindowAsync(nint hwnd, Guid desktopId, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            Moves.Add((hwnd, desktopId));
            // The new desktop is stored as well as recorded, so the next
            // GetDesktopIdForWindowAsync returns it.
            _windowDesktops[hwnd] = desktopId;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Goes through AddDesktop, so a created desktop becomes current when none was.
    /// </summary>
    public Task<Guid> CreateDesktopAsync(string name, CancellationToken cancellationToken = default)
        => Task.FromResult(AddDesktop(name).Id);
}
