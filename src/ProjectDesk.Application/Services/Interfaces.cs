/*
 * Declares a window service that works on native window handles to enumerate manageable windows
 * and read or write their placement, plus a clock that supplies the current UTC time.
 */
using ProjectDesk.Adapters.Abstractions;
using ProjectDesk.Win32;

namespace ProjectDesk.Application.Services;

public interface IWindowService
{
    IReadOnlyList<AdapterWindowInfo> EnumerateManageableWindows();
    AdapterWindowInfo GetWindow(nint hwnd);
    bool IsManageableWindow(nint hwnd);
    WindowPlacementInfo GetPlacement(nint hwnd);
    void SetPlacement(nint hwnd, WindowPlacementInfo placement);
}

public interface ISystemClock { DateTimeOffset UtcNow { get; } }
