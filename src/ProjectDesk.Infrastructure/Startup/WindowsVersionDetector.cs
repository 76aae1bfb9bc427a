using Microsoft.Win32;

namespace ProjectDesk.Infrastructure.Startup;

/// <summary>
/// Windows version as shown to the user, and whether the private virtual-desktop backend knows
/// this build's COM layout.
/// </summary>
public sealed record WindowsVersionInfo(
    string DisplayVersion,
    int Build,
    int Revision,
    bool CompatibilityOk,
    string? CompatibilityDetail);

public static class WindowsVersionDetector
{
    /// <summary>
    /// Windows 11 24H2 and later (26100, 25H2 26200): the IVirtualDesktopManagerInternal layout
    /// the PrivateApi declarations follow. 23H2 shares its interface id with another method order,
    /// so it is not accepted.
    /// </summary>
    public const int MinimumSupportedBuild = 26100;

    public static WindowsVersionInfo Detect()
    {
        var displayVersion = string.Empty;
        var build = Environment.OSVersion.Version.Build;
        var revision = 0;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            displayVersion = key?.GetValue("DisplayVersion") as string ?? string.Empty;
            if (int.TryParse(key?.GetValue("CurrentBuildNumber") as string, out var registryBuild))
                build = registryBuild;
            if (key?.GetValue("UBR") is int ubr)
                revision = ubr;
        }
        catch (Exception)
        {
            // An unreadable key leaves the OS build with no display version or revision.
        }

        return FromBuild(displayVersion, build, revision);
    }

    public static WindowsVersionInfo FromBuild(string displayVersion, int build, int revision) =>
        build >= MinimumSupportedBuild
            ? new WindowsVersionInfo(displayVersion, build, revision, true, null)
            : new WindowsVersionInfo(displayVersion, build, revision, false,
                $"Windows build {build} não é suportado pelo backend de áreas virtuais (requer build {MinimumSupportedBuild} ou posterior); modo seguro.");
}
