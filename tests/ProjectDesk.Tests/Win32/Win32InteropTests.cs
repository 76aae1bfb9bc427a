/*
 * Checks Win32 interop helpers: the round-trip of WindowPlacementInfo through the native placement
 * struct, and the marshalled sizes of native structs. It also checks two private parsers on
 * DisplayDeviceIdentity, reached by reflection.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using ProjectDesk.Win32;
using static ProjectDesk.Win32.NativeMethods;

namespace ProjectDesk.Tests.Win32;

public class Win32InteropTests
{
    [Theory]
    [InlineData(1, false, false)]
    [InlineData(2, true, false)]
    [InlineData(3, false, true)]
    public void WindowPlacementInfo_RoundTripsThroughWindowPlacement(int showCmd, bool minimized, bool maximized)
    {
        // The normal rectangle runs from 100,50 to 900,650, which gives the 800x600 size asserted
        // below.
        var info = new WindowPlacementInfo(showCmd, 2, 100, 50, 900, 650, -32000, -32000, -8, -8);

        var native = info.ToNative();

        // 44 bytes is the size of the native WINDOWPLACEMENT struct, which ToNative stores in its
        // length field.
        Assert.Equal(44, native.length);
        Assert.Equal(info, WindowPlacementInfo.FromNative(native));
        Assert.Equal((800, 600), (info.NormalWidth, info.NormalHeight));
        // Show command 2 counts as minimized and 3 as maximized, while 1 is neither.
        Assert.Equal((minimized, maximized), (info.IsMinimized, info.IsMaximized));
    }

    /// <summary>
    /// The sizes the Windows API checks in cbSize/size fields or uses to step through arrays.
    /// </summary>
    [Theory]
    [InlineData(typeof(MONITORINFOEX), 104)]
    [InlineData(typeof(DISPLAY_DEVICE), 840)]
    [InlineData(typeof(DISPLAYCONFIG_PATH_INFO), 72)]
    [InlineData(typeof(DISPLAYCONFIG_MODE_INFO), 64)]
    [InlineData(typeof(DISPLAYCONFIG_SOURCE_DEVICE_NAME), 84)]
    [InlineData(typeof(DISPLAYCONFIG_TARGET_DEVICE_NAME), 420)]
    [InlineData(typeof(DISPLAYCONFIG_TARGET_BASE_TYPE), 24)]
    public void NativeStructs_HaveTheDocumentedSize(Type type, int size)
        => Assert.Equal(size, Marshal.SizeOf(type));

    /// <summary>
    /// Only the monitor id yields values: "GSM5B7F" splits into "GSM" and "5B7F". A PCI id and an
    /// empty string give null for both.
    /// </summary>
    [Theory]
    [InlineData(@"MONITOR\GSM5B7F\{4d36e96e-e325-11ce-bfc1-08002be10318}\0001", "GSM", "5B7F")]
    [InlineData(@"PCI\VEN_10DE&DEV_2484\4&1A2B3C4D&0&0008", null, null)]
    [InlineData("", null, null)]
    public void ParseHardwareId_TakesManufacturerAndModelAfterTheEnumerator(string id, string? manufacturer, string? model)
    {
        // ParseHardwareId returns its results through two out parameters, which reflection writes
        // back into args[1] and args[2].
        object?[] args = [id, null, null];
        Private("ParseHardwareId").Invoke(null, args);
        Assert.Equal((manufacturer, model), ((string?)args[1], (string?)args[2]));
    }

    /// <summary>
    /// Nonzero ids decode to three letters, and zero falls back to the four-digit hex "0000".
    /// </summary>
    [Theory]
    [InlineData((ushort)0x1E6D, "GSM")]
    [InlineData((ushort)0x10AC, "DEL")]
    [InlineData((ushort)0, "0000")]
    public void FormatEdidCode_DecodesPnpLettersOrFallsBackToHex(ushort id, string expected)
        => Assert.Equal(expected, Private("FormatEdidCode").Invoke(null, [id]));

    /// <summary>
    /// Both parsers are private static methods, so they are fetched by name. A wrong name yields
    /// null, and the Invoke call then throws.
    /// </summary>
    private static MethodInfo Private(string name)
        => typeof(DisplayDeviceIdentity).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!;
}
