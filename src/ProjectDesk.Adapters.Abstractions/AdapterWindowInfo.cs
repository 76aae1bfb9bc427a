/*
 * Describes one window: its handle, title and class, its owning process and executable, its
 * position and size, and whether it is maximized or minimized.
 */
namespace ProjectDesk.Adapters.Abstractions;

public sealed record AdapterWindowInfo(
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
