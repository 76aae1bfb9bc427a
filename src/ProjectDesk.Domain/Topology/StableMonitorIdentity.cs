/*
 * Builds a string key for a monitor from whichever identifier is available, tried in a fixed
 * order: device instance id, device path, EDID hash, EDID manufacturer/model/serial, connector
 * plus resolution, and finally GDI name, resolution and DPI. Each of the first five kinds yields
 * "kind:hash:text", where the text is the value's first 64 characters. The last yields only the
 * weak prefix and a hash, which IsWeak detects.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ProjectDesk.Domain.Topology;

public static class StableMonitorIdentity
{
    public const string WeakPrefix = "weak:";

    public static string Compute(
        string? deviceInstanceId,
        string? devicePath,
        string? edidHash,
        string? manufacturer,
        string? model,
        string? serialNumber,
        string? connectorId,
        string? gdiDeviceName,
        int width,
        int height,
        int? dpiX,
        int? dpiY)
    {
        if (!string.IsNullOrWhiteSpace(deviceInstanceId))
            return NormalizeKey("di", deviceInstanceId);

        // A path that is only a GDI display name, such as one starting with \\.\DISPLAY, is
        // skipped here and falls through to the later tiers.
        if (!string.IsNullOrWhiteSpace(devicePath) && !LooksLikeGdiDeviceName(devicePath!))
            return NormalizeKey("dp", devicePath!);

        if (!string.IsNullOrWhiteSpace(edidHash))
            return NormalizeKey("edid", edidHash!);

        // A serial alone is not enough. It needs a manufacturer or a model, and a null one of
        // those is written as "-".
        if (!string.IsNullOrWhiteSpace(serialNumber) && (!string.IsNullOrWhiteSpace(manufacturer) || !string.IsNullOrWhiteSpace(model)))
        {
            return NormalizeKey("edid-fields", $"{manufacturer ?? "-"}|{model ?? "-"}|{serialNumber}");
        }

        // Resolution is part of this key, so the same connector at 1920x1080 and at 2560x1440
        // gives two different keys.
        if (!string.IsNullOrWhiteSpace(connectorId))
            return NormalizeKey("conn", $"{connectorId}|{width}x{height}");

        // Topology-dependent fallback — same monitor may be a different key on another docking/KVM topology.
        var weak = $"{gdiDeviceName ?? "-"}|{width}x{height}|dpi={dpiX ?? 0}x{dpiY ?? 0}";
        return WeakPrefix + HashShort(weak);
    }

    /// <summary>
    /// The check ignores case, and a null or blank id returns false.
    /// </summary>
    public static bool IsWeak(string stableMonitorId) => !string.IsNullOrWhiteSpace(stableMonitorId)
        && stableMonitorId.StartsWith(WeakPrefix, StringComparison.OrdinalIgnoreCase);

    private static bool LooksLikeGdiDeviceName(string value) =>
        value.StartsWith(@"\\.\DISPLAY", StringComparison.OrdinalIgnoreCase)
        || value.StartsWith("DISPLAY", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Trimming and upper-casing make case and surrounding spaces irrelevant: " abc " becomes
    /// "di:&lt;16 hex&gt;:ABC" for kind "di".
    /// </summary>
    private static string NormalizeKey(string kind, string raw)
    {
        var normalized = raw.Trim().ToUpperInvariant();
        return $"{kind}:{HashShort(normalized)}:{TrimForDisplay(normalized)}";
    }

    private static string TrimForDisplay(string value) => value.Length <= 64 ? value : value[..64];

    private static string HashShort(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        var hash = SHA256.HashData(bytes);
        // Only the first 8 bytes of the SHA-256 digest are kept, giving 16 uppercase hex
        // characters.
        return Convert.ToHexString(hash.AsSpan(0, 8));
    }
}
