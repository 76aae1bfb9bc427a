using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Topology;
using ProjectDesk.Win32;

namespace ProjectDesk.Infrastructure.Display;

/// <summary>
/// Turns the live monitors into <see cref="MonitorSnapshot"/>s and finds a saved monitor among the
/// current ones, preferring hardware identity over the GDI name, which can change between sessions.
/// </summary>
public sealed class MonitorMapper
{
    /// <summary>
    /// MonitorKey is the GDI device name (e.g. \\.\DISPLAY1), the key windows record their monitor
    /// under.
    /// </summary>
    public IReadOnlyList<MonitorSnapshot> CaptureMonitors(Guid sessionSnapshotId) =>
        MonitorEnumerator.Enumerate().Select(m => new MonitorSnapshot
        {
            Id = Guid.NewGuid(),
            SessionSnapshotId = sessionSnapshotId,
            MonitorKey = m.DeviceName,
            DevicePath = m.DevicePath,
            DeviceInstanceId = m.DeviceInstanceId,
            StableMonitorId = StableMonitorIdentity.Compute(
                m.DeviceInstanceId, m.DevicePath, m.EdidHash, m.Manufacturer, m.Model, m.SerialNumber,
                m.ConnectorId, m.DeviceName, m.Width, m.Height, (int)m.DpiX, (int)m.DpiY),
            FriendlyName = m.FriendlyName,
            Manufacturer = m.Manufacturer,
            Model = m.Model,
            SerialNumber = m.SerialNumber,
            EdidHash = m.EdidHash,
            ConnectorId = m.ConnectorId,
            OrientationDegrees = m.OrientationDegrees,
            // Neither an instance id nor an EDID-based hash: identity rests on path, connector or
            // name alone.
            IsWeakIdentity = string.IsNullOrWhiteSpace(m.DeviceInstanceId) && string.IsNullOrWhiteSpace(m.EdidHash),
            IsPrimary = m.IsPrimary,
            LeftPosition = m.Left,
            TopPosition = m.Top,
            Width = m.Width,
            Height = m.Height,
            WorkLeft = m.WorkLeft,
            WorkTop = m.WorkTop,
            WorkWidth = m.WorkWidth,
            WorkHeight = m.WorkHeight,
            DpiX = (int)m.DpiX,
            DpiY = (int)m.DpiY
        }).ToList();

    /// <summary>
    /// Hash of the monitor set: identity, bounds, DPI, primary flag and orientation of each monitor,
    /// sorted so enumeration order does not matter. Snapshot ids and work areas (which move with the
    /// taskbar) are left out.
    /// </summary>
    public string ComputeTopologyHash(IEnumerable<MonitorSnapshot> monitors)
    {
        var parts = monitors
            .Select(m => string.Create(CultureInfo.InvariantCulture,
                $"{(m.StableMonitorId ?? m.MonitorKey).ToUpperInvariant()}|{m.LeftPosition},{m.TopPosition},{m.Width}x{m.Height}|{m.DpiX}x{m.DpiY}|{m.IsPrimary}|{m.OrientationDegrees}"))
            .Order(StringComparer.Ordinal);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join(";", parts))));
    }

    /// <summary>
    /// Lookup order: stable id, device path, device instance id, EDID hash, then the GDI name; the
    /// first rule that finds a current monitor wins.
    /// </summary>
    public MonitorSnapshot? Match(MonitorSnapshot saved, IReadOnlyList<MonitorSnapshot> current) =>
        MatchByStableId(saved.StableMonitorId, current)
        ?? FirstEqual(saved.DevicePath, current, m => m.DevicePath)
        ?? FirstEqual(saved.DeviceInstanceId, current, m => m.DeviceInstanceId)
        ?? FirstEqual(saved.EdidHash, current, m => m.EdidHash)
        ?? FirstEqual(saved.MonitorKey, current, m => m.MonitorKey);

    /// <summary>A window's saved key is a GDI name, or a device path in older rows.</summary>
    public MonitorSnapshot? MatchByKey(string? monitorKey, IReadOnlyList<MonitorSnapshot> current) =>
        FirstEqual(monitorKey, current, m => m.MonitorKey) ?? FirstEqual(monitorKey, current, m => m.DevicePath);

    public MonitorSnapshot? MatchByStableId(string? stableMonitorId, IReadOnlyList<MonitorSnapshot> current) =>
        FirstEqual(stableMonitorId, current, m => m.StableMonitorId);

    // Blank values never match, so two monitors both lacking a field are not taken as one.
    private static MonitorSnapshot? FirstEqual(string? value, IReadOnlyList<MonitorSnapshot> current, Func<MonitorSnapshot, string?> field) =>
        string.IsNullOrWhiteSpace(value)
            ? null
            : current.FirstOrDefault(m => string.Equals(field(m), value, StringComparison.OrdinalIgnoreCase));
}
