/*
 * Tests two startup pieces. The first is that the detected Windows build decides whether the
 * private backend is compatible. The second is that the logging bootstrap keeps nothing from
 * before initialization and leaves a log file under the test data root. The logging test depends
 * on TestEnvironment having redirected LOCALAPPDATA before any test runs.
 */
using ProjectDesk.Infrastructure.Logging;
using ProjectDesk.Infrastructure.Startup;

namespace ProjectDesk.Tests.Infrastructure;

public class StartupAndLoggingTests
{
    [Theory]
    [InlineData(19045, false)]
    [InlineData(22631, false)]
    [InlineData(26100, true)]
    [InlineData(26200, true)]
    public void WindowsVersion_PrivateBackendOnlyFrom24H2(int build, bool ok)
    {
        // Builds 26100 and 26200 pass, while 19045 and 22631 fail. An incompatible result must
        // also carry a detail text, and a compatible one must have none.
        var version = WindowsVersionDetector.FromBuild("24H2", build, 1);

        Assert.Equal(ok, version.CompatibilityOk);
        Assert.Equal(ok, version.CompatibilityDetail is null);
    }

    [Fact]
    public void LogBootstrap_IsSilentUntilInitializedThenWritesUnderLocalAppData()
    {
        // This is logged before Initialize, so the final check that "before" is absent shows early
        // messages never reach the file.
        LogBootstrap.Restore.Information("before {Step}", "init");

        LogBootstrap.Initialize();
        LogBootstrap.Capture.Warning(new InvalidOperationException("boom"), "Pruned {Count} old snapshots.", 3);
        LogBootstrap.Shutdown();

        // The files are read only after Shutdown, so the assertions see everything written up to
        // closing.
        Assert.StartsWith(TestEnvironment.DataRoot, LogBootstrap.LogDirectory);
        var text = string.Concat(Directory.GetFiles(LogBootstrap.LogDirectory, "*.log").Select(File.ReadAllText));
        Assert.Contains("[WRN] Capture: Pruned 3 old snapshots.", text);
        Assert.Contains("boom", text);
        Assert.DoesNotContain("before", text);
    }
}
