/*
 * Checks MonitorMapper: a topology hash that ignores monitor order and ids but not geometry, and
 * matching of a saved monitor against the current ones by hardware identity before the GDI name.
 * The current list has DISPLAY1 and DISPLAY2 swapped relative to the stable ids, so a match made
 * by name alone would pick the wrong monitor.
 */
using ProjectDesk.Domain.Entities;
using ProjectDesk.Infrastructure.Display;

namespace ProjectDesk.Tests.Infrastructure;

public class MonitorMapperTests
{
    private readonly MonitorMapper _mapper = new();

    // Between sessions the GDI names of the first two monitors swapped.
    private static readonly IReadOnlyList<MonitorSnapshot> Current =
    [
        Monitor("s:B", "path-b", @"\\.\DISPLAY1"),
        Monitor("s:A", "path-a", @"\\.\DISPLAY2"),
        Monitor(null, null, @"\\.\DISPLAY3")
    ];

    [Fact]
    public void ComputeTopologyHash_IgnoresOrderAndIdsButNotGeometry()
    {
        // Each Monitor call gets a new Guid, so equal hashes show that ids are left out of the
        // hash.
        var a = Monitor("s:A", "path-a", @"\\.\DISPLAY1");
        var b = Monitor("s:B", "path-b", @"\\.\DISPLAY2", left: 1920);
        var hash = _mapper.ComputeTopologyHash([a, b]);

        var bAgain = Monitor("s:B", "path-b", @"\\.\DISPLAY2", left: 1920);
        bAgain.WorkHeight -= 48;
        // Reversed order and a smaller work area keep the hash the same; moving b's left edge from
        // 1920 to -1920 changes it.
        Assert.Equal(hash, _mapper.ComputeTopologyHash([bAgain, a]));
        Assert.NotEqual(hash, _mapper.ComputeTopologyHash([a, Monitor("s:B", "path-b", @"\\.\DISPLAY2", left: -1920)]));
    }

    /// <summary>
    /// A known stable id finds index 1 even though its name is DISPLAY1; an unknown id falls back
    /// to the device path, compared ignoring case; with no ids the name finds DISPLAY3; nothing
    /// matching gives null.
    /// </summary>
    [Theory]
    [InlineData("s:A", null, @"\\.\DISPLAY1", 1)]
    [InlineData("s:gone", "PATH-A", @"\\.\DISPLAY1", 1)]
    [InlineData(null, null, @"\\.\DISPLAY3", 2)]
    [InlineData("s:gone", null, @"\\.\DISPLAY9", -1)]
    public void Match_PrefersHardwareIdentityOverTheGdiName(string? stableId, string? devicePath, string name, int expected)
        => Assert.Same(At(expected), _mapper.Match(Monitor(stableId, devicePath, name), Current));

    /// <summary>
    /// The key is compared to the monitor name ignoring case first and then to the device path; a
    /// null key matches nothing.
    /// </summary>
    [Theory]
    [InlineData(@"\\.\display2", 1)]
    [InlineData("path-b", 0)]
    [InlineData(null, -1)]
    public void MatchByKey_TakesNameThenDevicePath(string? key, int expected)
        => Assert.Same(At(expected), _mapper.MatchByKey(key, Current));

    /// <summary>
    /// -1 stands for "no match expected".
    /// </summary>
    private static MonitorSnapshot? At(int index) => index < 0 ? null : Current[index];

    /// <summary>
    /// Every monitor is 1920×1080 with a 1040-high work area at 96 DPI, so only the ids, name and
    /// left edge differ.
    /// </summary>
    private static MonitorSnapshot Monitor(string? stableId, string? devicePath, string name, int left = 0) => new()
    {
        Id = Guid.NewGuid(),
        StableMonitorId = stableId,
        DevicePath = devicePath,
        MonitorKey = name,
        LeftPosition = left,
        Width = 1920,
        Height = 1080,
        WorkWidth = 1920,
        WorkHeight = 1040,
        DpiX = 96,
        DpiY = 96
    };
}
