/*
 * Checks that StableMonitorIdentity.Compute takes its key prefix from the strongest hardware
 * identity it is given and marks keys built from none of them as weak; the helper fixes the GDI
 * name, a 1920×1080 size and 96 DPI.
 */
using ProjectDesk.Domain.Topology;

namespace ProjectDesk.Tests.Domain;

public class StableMonitorIdentityTests
{
    private static string Compute(string? instance = null, string? path = null, string? edid = null,
        string? manufacturer = null, string? serial = null, string? connector = null) =>
        StableMonitorIdentity.Compute(instance, path, edid, manufacturer, null, serial, connector, @"\\.\DISPLAY1", 1920, 1080, 96, 96);

    [Fact]
    public void Strongest_hardware_source_present_wins()
    {
        // Instance id ("di:") beats device path and EDID; EDID beats path; manufacturer with
        // serial gives "edid-fields:"; a serial alone with a connector falls to "conn:".
        Assert.StartsWith("di:", Compute(instance: "MONITOR\\DEL1", path: "\\\\?\\DISPLAY#DEL", edid: "ab"));
        Assert.StartsWith("edid:", Compute(path: @"\\.\DISPLAY2", edid: "ab"));
        Assert.StartsWith("edid-fields:", Compute(manufacturer: "DEL", serial: "123"));
        Assert.StartsWith("conn:", Compute(serial: "123", connector: "HDMI-1"));
    }

    [Fact]
    public void Same_id_in_other_case_gives_one_key_and_nothing_gives_a_weak_key()
    {
        // The instance id is trimmed and compared ignoring case.
        Assert.Equal(Compute(instance: "monitor\\del1 "), Compute(instance: "MONITOR\\DEL1"));
        // With no hardware field at all, the key is weak.
        var weak = Compute();
        Assert.True(StableMonitorIdentity.IsWeak(weak));
        Assert.False(StableMonitorIdentity.IsWeak(Compute(edid: "ab")));
    }
}
