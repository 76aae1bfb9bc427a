using System.Runtime.CompilerServices;

namespace ProjectDesk.Tests;

/// <summary>
/// Points LocalApplicationData (XDG_DATA_HOME on Linux) at a temporary folder before any test runs,
/// so no test reads or writes the user's real ProjectDeskRestore folder.
/// </summary>
internal static class TestEnvironment
{
    public static string DataRoot { get; } = Path.Combine(Path.GetTempPath(), "projectdesk-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(DataRoot);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataRoot);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", DataRoot);
    }

    /// <summary>A fresh empty folder under the temporary data root.</summary>
    public static string NewFolder()
    {
        var path = Path.Combine(DataRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
