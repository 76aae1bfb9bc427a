/*
 * The outcome of a launch attempt: whether it succeeded, an optional message, and the process id
 * or window handle.
 */
namespace ProjectDesk.Adapters.Abstractions;

public sealed record AdapterLaunchResult(
    bool Success,
    string? Message = null,
    int? ProcessId = null,
    nint? Hwnd = null);
