namespace ProjectDesk.Domain.Entities;

public sealed class MonitorSnapshot
{
    public Guid Id { get; set; }
    public Guid SessionSnapshotId { get; set; }

    /// <summary>
    /// Legacy portable key.
    /// New matching should always prefer DevicePath/DeviceInstanceId/EdidHash.
    /// </summary>
    public string MonitorKey { get; set; } = string.Empty;

    public string? DevicePath { get; set; }
    public string? DeviceInstanceId { get; set; }
    public string? StableMonitorId { get; set; }
    public string? FriendlyName { get; set; }
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public string? SerialNumber { get; set; }
    public string? EdidHash { get; set; }
    public string? ConnectorId { get; set; }
    /// <summary>
    /// Null orientation means none was recorded, which is not the same as 0 degrees.
    /// </summary>
    public int? OrientationDegrees { get; set; }

    /// <summary>
    /// True when DevicePath and friendly metadata exist but no trustworthy hardware ID was
    /// available.
    /// </summary>
    public bool IsWeakIdentity { get; set; }

    /// <summary>
    /// Bounds and work area are whole pixels. The Work fields describe the work area, which can be
    /// smaller than the full bounds.
    /// </summary>
    public bool IsPrimary { get; set; }
    public int LeftPosition { get; set; }
    public int TopPosition { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int WorkLeft { get; set; }
    public int WorkTop { get; set; }
    public int WorkWidth { get; set; }
    public int WorkHeight { get; set; }
    /// <summary>
    /// DPI is nullable so a capture without a DPI reading stays distinct from a real value.
    /// </summary>
    public int? DpiX { get; set; }
    public int? DpiY { get; set; }
}
