/*
 * Immutable value record describing one monitor: geometry, work area, DPI and optional identity
 * strings; records compare equal when every field matches.
 */
namespace ProjectDesk.Win32;

/// <summary>
/// Trailing parameters default to null or zero, so callers can construct it from geometry and DPI
/// alone.
/// </summary>
public sealed record MonitorInfo(
    string DeviceName,
    bool IsPrimary,
    int Left,
    int Top,
    int Width,
    int Height,
    int WorkLeft,
    int WorkTop,
    int WorkWidth,
    int WorkHeight,
    uint DpiX,
    uint DpiY,
    string? DevicePath = null,
    string? DeviceInstanceId = null,
    string? FriendlyName = null,
    string? Manufacturer = null,
    string? Model = null,
    string? SerialNumber = null,
    string? EdidHash = null,
    string? ConnectorId = null,
    int OrientationDegrees = 0);
