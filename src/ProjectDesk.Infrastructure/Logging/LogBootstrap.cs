using Serilog;
using Serilog.Core;

namespace ProjectDesk.Infrastructure.Logging;

/// <summary>
/// Serilog setup: one daily file under LocalApplicationData\ProjectDeskRestore\logs and one logger
/// per area, tagged with its name. Until <see cref="Initialize"/> runs (and after
/// <see cref="Shutdown"/>) every area logger is silent, so code used without the app still logs
/// safely.
/// </summary>
public static class LogBootstrap
{
    private static volatile ILogger _root = Logger.None;

    public static ILogger Capture => ForArea("Capture");
    public static ILogger Restore => ForArea("Restore");
    public static ILogger VirtualDesktop => ForArea("VirtualDesktop");

    public static string LogDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ProjectDeskRestore", "logs");

    public static void Initialize()
    {
        var logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(
                Path.Combine(LogDirectory, "projectdesk-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
        // A second Initialize replaces the first logger and closes its file.
        (Interlocked.Exchange(ref _root, logger) as IDisposable)?.Dispose();
    }

    /// <summary>Flushes and closes the file; the area loggers go silent again.</summary>
    public static void Shutdown() => (Interlocked.Exchange(ref _root, Logger.None) as IDisposable)?.Dispose();

    private static ILogger ForArea(string area) => _root.ForContext(Constants.SourceContextPropertyName, area);
}
