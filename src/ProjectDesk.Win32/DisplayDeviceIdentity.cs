/*
 * Resolves identity metadata for one monitor from its GDI device name by merging two Win32
 * sources. Resolve first walks every adapter and each monitor under it with EnumDisplayDevices,
 * taking names, an instance id, a device path and a manufacturer/model parsed from that id.
 * EnrichFromDisplayConfig then reads the active DisplayConfig paths, finds the one whose source
 * has the same GDI name, and fills only fields still null, plus connector id and rotation. Both
 * stages swallow exceptions, so the caller gets whatever was found, and a hash of the instance id
 * is added last when no hash was set.
 */
using System.Security.Cryptography;
using System.Text;

namespace ProjectDesk.Win32;

/// <summary>
/// Stateless; every call re-queries Win32, so results follow the current display topology.
/// </summary>
public static class DisplayDeviceIdentity
{
    /// <summary>
    /// Flag telling EnumDisplayDevices to return the device interface path in DeviceID instead of
    /// the plain hardware id.
    /// </summary>
    private const uint EDD_GET_DEVICE_INTERFACE_NAME = 0x00000001;
    private const uint DISPLAY_DEVICE_ACTIVE = 0x00000001;
    private const uint DISPLAY_DEVICE_ATTACHED = 0x00000002;
    /// <summary>
    /// Restricts GetDisplayConfigBufferSizes and QueryDisplayConfig to paths currently in use.
    /// </summary>
    private const uint QDC_ONLY_ACTIVE_PATHS = 0x00000002;
    private const int ERROR_SUCCESS = 0;
    private const int ERROR_INSUFFICIENT_BUFFER = 122;

    /// <summary>
    /// Every string may be null; OrientationDegrees is only ever 0, 90, 180 or 270.
    /// </summary>
    public sealed record ResolvedIdentity(
        string? DevicePath,
        string? DeviceInstanceId,
        string? FriendlyName,
        string? Manufacturer,
        string? Model,
        string? SerialNumber,
        string? EdidHash,
        string? ConnectorId,
        int OrientationDegrees);

    /// <summary>
    /// Resolves normalized Windows display identity for a GDI display device name.
    /// .NET Screen.DeviceName values such as \\.\DISPLAY1 are mapped back to
    /// Win32 display devices and DisplayConfig monitor targets.
    /// </summary>
    public static ResolvedIdentity Resolve(string? gdiDeviceName)
    {
        // A blank name returns the all-null identity with orientation 0 without calling Win32.
        if (string.IsNullOrWhiteSpace(gdiDeviceName))
            return Empty();

        string? devicePath = null;
        string? deviceInstanceId = null;
        string? friendly = null;
        string? manufacturer = null;
        string? model = null;
        string? serial = null;
        string? edidHash = null;
        string? connectorId = null;
        var orientation = 0;

        try
        {
            // Passing a null device makes EnumDisplayDevices enumerate adapters by index; it
            // returns false past the last one, which ends the loop.
            uint adapterIndex = 0;
            while (true)
            {
                // cb must hold the struct size before each call, so a fresh struct is built per
                // call.
                var adapter = new NativeMethods.DISPLAY_DEVICE
                {
                    cb = System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.DISPLAY_DEVICE>()
                };

                if (!NativeMethods.EnumDisplayDevices(null, adapterIndex, ref adapter, 0))
                    break;

                uint monitorIndex = 0;
                while (true)
                {
                    var monitor = new NativeMethods.DISPLAY_DEVICE
                    {
                        cb = System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.DISPLAY_DEVICE>()
                    };

                    // Passing the adapter name instead enumerates the monitors attached to that
                    // adapter.
                    if (!NativeMethods.EnumDisplayDevices(adapter.DeviceName, monitorIndex, ref monitor, 0))
                        break;

                    // A match on the adapter name also counts, because a GDI name such as
                    // \\.\DISPLAY1 names the adapter output while its monitors carry longer names
                    // such as \\.\DISPLAY1\Monitor0.
                    var matches =
                        string.Equals(monitor.DeviceName, gdiDeviceName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(adapter.DeviceName, gdiDeviceName, StringComparison.OrdinalIgnoreCase);

                    var active =
                        (monitor.StateFlags & (DISPLAY_DEVICE_ACTIVE | DISPLAY_DEVICE_ATTACHED)) != 0 ||
                        (adapter.StateFlags & DISPLAY_DEVICE_ACTIVE) != 0;

                    // Values set with ??= keep the first matching monitor's data; ParseHardwareId
                    // resets its out values first, so it overwrites manufacturer and model on
                    // every match.
                    if (matches && active)
                    {
                        friendly ??= FirstNonEmpty(monitor.DeviceString, adapter.DeviceString);
                        deviceInstanceId ??= FirstNonEmpty(monitor.DeviceID, adapter.DeviceID);

                        // This can be empty on some systems/paths, but when available it is the stable connector-ish id.
                        var monitorWithInterface = new NativeMethods.DISPLAY_DEVICE
                        {
                            cb = System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.DISPLAY_DEVICE>()
                        };

                        if (NativeMethods.EnumDisplayDevices(
                            adapter.DeviceName,
                            monitorIndex,
                            ref monitorWithInterface,
                            EDD_GET_DEVICE_INTERFACE_NAME))
                        {
                            // The interface path from the flagged call is preferred; the plain
                            // DeviceID below is only a fallback.
                            devicePath ??= FirstNonEmpty(monitorWithInterface.DeviceID, monitor.DeviceID);
                        }

                        devicePath ??= FirstNonEmpty(monitor.DeviceID, adapter.DeviceID);

                        // HardwareID/ManufacturerID is the best Win32-only fallback for model identity.
                        ParseHardwareId(deviceInstanceId ?? devicePath, out manufacturer, out model);
                    }

                    monitorIndex++;
                }

                adapterIndex++;
            }
        }
        catch
        {
            // Best-effort metadata only.
        }

        // Runs even when the first stage threw, starting from whatever values it had set.
        try
        {
            EnrichFromDisplayConfig(
                gdiDeviceName,
                ref devicePath,
                ref deviceInstanceId,
                ref friendly,
                ref manufacturer,
                ref model,
                ref serial,
                ref edidHash,
                ref connectorId,
                ref orientation);
        }
        catch
        {
            // Best-effort metadata only.
        }

        // Fallback hash: the trimmed, upper-cased instance id hashed by ShortHash to 16 hex
        // characters.
        if (!string.IsNullOrWhiteSpace(deviceInstanceId) && string.IsNullOrWhiteSpace(edidHash))
            edidHash = ShortHash(deviceInstanceId);

        return new ResolvedIdentity(
            DevicePath: devicePath,
            DeviceInstanceId: deviceInstanceId,
            FriendlyName: friendly,
            Manufacturer: manufacturer,
            Model: model,
            SerialNumber: serial,
            EdidHash: edidHash,
            ConnectorId: connectorId,
            OrientationDegrees: orientation);
    }

    /// <summary>
    /// Uses the two-call pattern: buffer sizes first, then the query into arrays of that size. Only
    /// the first path whose source GDI name matches is used; all fields except orientation are
    /// filled only when still null.
    /// </summary>
    private static void EnrichFromDisplayConfig(
        string gdiDeviceName,
        ref string? devicePath,
        ref string? deviceInstanceId,
        ref string? friendly,
        ref string? manufacturer,
        ref string? model,
        ref string? serial,
        ref string? edidHash,
        ref string? connectorId,
        ref int orientation)
    {
        var pathCountResult = NativeMethods.GetDisplayConfigBufferSizes(
            QDC_ONLY_ACTIVE_PATHS,
            out var pathCount,
            out var modeCount);

        // An error or zero active paths leaves every field unchanged.
        if (pathCountResult != ERROR_SUCCESS || pathCount == 0)
            return;

        var paths = new NativeMethods.DISPLAYCONFIG_PATH_INFO[pathCount];
        var modes = new NativeMethods.DISPLAYCONFIG_MODE_INFO[modeCount];

        // QueryDisplayConfig can lower the counts, so the loop uses the returned pathCount rather
        // than the array length.
        var queryResult = NativeMethods.QueryDisplayConfig(
            QDC_ONLY_ACTIVE_PATHS,
            ref pathCount,
            paths,
            ref modeCount,
            modes,
            System.IntPtr.Zero);

        if (queryResult != ERROR_SUCCESS)
            return;

        for (var i = 0; i < pathCount; i++)
        {
            var path = paths[i];

            var sourceName = QuerySourceDeviceName(path.sourceInfo.adapterId, path.sourceInfo.id);

            // Paths whose source name cannot be read, or differs, are skipped.
            if (sourceName is null ||
                !string.Equals(sourceName, gdiDeviceName, StringComparison.OrdinalIgnoreCase))
                continue;

            // Target adapter LUID as 16 hex digits, then the target id; e.g. HighPart 0, LowPart
            // 0x1A2B and id 4353 give "0000000000001A2B-4353".
            connectorId ??=
                $"{path.targetInfo.adapterId.HighPart:X8}{path.targetInfo.adapterId.LowPart:X8}-{path.targetInfo.id}";

            // Any other rotation value, including identity, maps to 0.
            orientation = path.targetInfo.rotation switch
            {
                NativeMethods.DISPLAYCONFIG_ROTATION.DISPLAYCONFIG_ROTATION_ROTATE90 => 90,
                NativeMethods.DISPLAYCONFIG_ROTATION.DISPLAYCONFIG_ROTATION_ROTATE180 => 180,
                NativeMethods.DISPLAYCONFIG_ROTATION.DISPLAYCONFIG_ROTATION_ROTATE270 => 270,
                _ => 0
            };

            var target = QueryTargetDeviceName(
                path.targetInfo.adapterId,
                path.targetInfo.id);

            if (target is not null)
            {
                friendly ??= FirstNonEmpty(target.Value.monitorFriendlyDeviceName);
                devicePath ??= FirstNonEmpty(target.Value.monitorDevicePath);

                // The EDID manufacturer and product codes are used only when the target reports
                // nonzero flags; the product code is written in decimal.
                if (target.Value.flags != 0)
                {
                    manufacturer ??= FormatEdidCode(target.Value.edidManufactureId);
                    model ??= target.Value.edidProductCodeId.ToString();
                }
            }

            // Yields a synthetic "target-base:N" string, used as device path only when nothing
            // better was found.
            var baseType = QueryTargetBaseType(
                path.targetInfo.adapterId,
                path.targetInfo.id);

            if (baseType is not null)
                devicePath ??= baseType;

            // With no instance id from either source, the connector id stands in, which then
            // drives the hash fallback in Resolve.
            deviceInstanceId ??= connectorId;

            if (!string.IsNullOrWhiteSpace(edidHash))
                break;

            if (!string.IsNullOrWhiteSpace(serial))
                edidHash = ShortHash($"{manufacturer}|{model}|{serial}");

            // Stops after the first matching path.
            break;
        }
    }

    /// <summary>
    /// Fills the header with request type, struct size, adapter and source id; returns the source's
    /// GDI name, or null on any non-success result.
    /// </summary>
    private static string? QuerySourceDeviceName(
        NativeMethods.LUID adapterId,
        uint id)
    {
        var info = new NativeMethods.DISPLAYCONFIG_SOURCE_DEVICE_NAME
        {
            header = new NativeMethods.DISPLAYCONFIG_DEVICE_INFO_HEADER
            {
                type = NativeMethods.DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME,
                size = (uint)System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.DISPLAYCONFIG_SOURCE_DEVICE_NAME>(),
                adapterId = adapterId,
                id = id
            }
        };

        var result = NativeMethods.DisplayConfigGetDeviceInfo(ref info);

        if (result != ERROR_SUCCESS)
            return null;

        return info.viewGdiDeviceName;
    }

    /// <summary>
    /// Returns the whole struct so the caller can read names, flags and EDID codes; null when the
    /// request fails.
    /// </summary>
    private static NativeMethods.DISPLAYCONFIG_TARGET_DEVICE_NAME? QueryTargetDeviceName(
        NativeMethods.LUID adapterId,
        uint id)
    {
        var info = new NativeMethods.DISPLAYCONFIG_TARGET_DEVICE_NAME
        {
            header = new NativeMethods.DISPLAYCONFIG_DEVICE_INFO_HEADER
            {
                type = NativeMethods.DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME,
                size = (uint)System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.DISPLAYCONFIG_TARGET_DEVICE_NAME>(),
                adapterId = adapterId,
                id = id
            }
        };

        var result = NativeMethods.DisplayConfigGetDeviceInfo(ref info);

        if (result != ERROR_SUCCESS)
            return null;

        return info;
    }

    private static string? QueryTargetBaseType(
        NativeMethods.LUID adapterId,
        uint id)
    {
        var info = new NativeMethods.DISPLAYCONFIG_TARGET_BASE_TYPE
        {
            header = new NativeMethods.DISPLAYCONFIG_DEVICE_INFO_HEADER
            {
                type = NativeMethods.DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_BASE_TYPE,
                size = (uint)System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.DISPLAYCONFIG_TARGET_BASE_TYPE>(),
                adapterId = adapterId,
                id = id
            }
        };

        var result = NativeMethods.DisplayConfigGetDeviceInfo(ref info);

        if (result != ERROR_SUCCESS)
            return null;

        // Encodes the raw output technology number, e.g. value 5 gives "target-base:5".
        return $"target-base:{(int)info.baseOutputTechnology}";
    }

    /// <summary>
    /// Both outputs stay null for a blank id or when no part qualifies.
    /// </summary>
    private static void ParseHardwareId(string? hardwareId, out string? manufacturer, out string? model)
    {
        manufacturer = null;
        model = null;

        if (string.IsNullOrWhiteSpace(hardwareId))
            return;

        // Splits on backslashes and keeps alphanumeric parts; e.g. "MONITOR\GSM5B7F\{...}" yields
        // manufacturer "GSM" and model "5B7F" from its first such part after the enumerator
        // ("MONITOR", "PCI"), which is skipped.
        var parts = hardwareId.Split('\\', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The first part is skipped as the enumerator.
        foreach (var part in parts.Skip(1))
        {
            // Parts must be purely letters or digits, so braced GUID parts are rejected.
            if (part.Length >= 3 && part.All(char.IsLetterOrDigit))
            {
                // Simple heuristic: first uppercase-ish three chars = manufacturer-ish; remainder = model.
                if (part.Length >= 3 && char.IsLetter(part[0]))
                {
                    // The first qualifying part fixes the manufacturer; a part of exactly three
                    // characters sets no model, so a later longer part can still supply model from
                    // its fourth character on.
                    manufacturer ??= part[..Math.Min(3, part.Length)];
                    if (part.Length > 3)
                        model ??= part[3..];
                }
            }
        }
    }

    /// <summary>
    /// Trace for 0x1E6D: bits 14–10 give 7 ('G'), bits 9–5 give 19 ('S'), bits 4–0 give 13 ('M'),
    /// so "GSM".
    /// </summary>
    private static string? FormatEdidCode(ushort manufactureId)
    {
        // EDID 3-letter Plug and Play code encoding: 5 bits per letter from 'A' to 'Z'.
        var c1 = (char)('A' + ((manufactureId >> 10) & 0x1F) - 1);
        var c2 = (char)('A' + ((manufactureId >> 5) & 0x1F) - 1);
        var c3 = (char)('A' + ((manufactureId) & 0x1F) - 1);

        // A 5-bit value of 0 or above 26 falls outside A–Z, so the raw id is returned as four hex
        // digits, e.g. 0 gives "0000".
        if (c1 is < 'A' or > 'Z' || c2 is < 'A' or > 'Z' || c3 is < 'A' or > 'Z')
            return manufactureId.ToString("X4");

        return $"{c1}{c2}{c3}";
    }

    /// <summary>
    /// Trimming and upper-casing first make "abc " and "ABC" hash alike; only the first 8 bytes of
    /// SHA-256 are kept, giving 16 upper-case hex characters.
    /// </summary>
    private static string ShortHash(string value)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value.Trim().ToUpperInvariant()));
        return Convert.ToHexString(bytes.AsSpan(0, 8));
    }

    /// <summary>
    /// Whitespace-only values count as empty; returns null when none qualifies.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

    private static ResolvedIdentity Empty()
        => new(null, null, null, null, null, null, null, null, 0);
}
