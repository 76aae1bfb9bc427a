using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ProjectDesk.Infrastructure.Startup;

/// <summary>
/// Start with Windows through the current user's Run key, one value named after the app.
/// </summary>
public static class StartupRegistration
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "WorkspaceRestore";
    private const int AppModelErrorNoPackage = 15700;

    /// <summary>
    /// True when the process runs with package identity (MSIX), whose startup is declared in the
    /// package manifest instead of the Run key.
    /// </summary>
    public static bool IsPackagedProcess()
    {
        uint length = 0;
        return GetCurrentPackageFullName(ref length, IntPtr.Zero) != AppModelErrorNoPackage;
    }

    public static void EnsureRegistered(string exePath, string args)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
        key.SetValue(ValueName, $"\"{exePath}\" {args}".TrimEnd(), RegistryValueKind.String);
    }

    public static void Unregister()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        key?.DeleteValue(ValueName, throwOnMissingValue: false);
    }

    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern int GetCurrentPackageFullName(ref uint packageFullNameLength, IntPtr packageFullName);
}
