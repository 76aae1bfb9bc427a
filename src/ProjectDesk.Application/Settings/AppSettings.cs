/*
 * Holds the user settings with their defaults and reads or writes them as a JSON file, which by
 * default sits under the local application data folder. LoadAsync returns a fresh default object
 * when the file is absent, deserializes to null or holds malformed JSON. SaveAsync creates the
 * folder if needed and overwrites the file.
 */
using System.IO;
using System.Text.Json;
using ProjectDesk.Application.Capture;
using ProjectDesk.Domain.Enums;

namespace ProjectDesk.Application.Settings;

/// <summary>User-visible settings, persisted as JSON.</summary>
public sealed class AppSettings
{
    public bool MonitoringEnabled { get; set; } = true;

    public bool StartWithWindows { get; set; } = true;

    public RestoreMode RestoreMode { get; set; } = RestoreMode.SafeAdaptive;

    public int DebounceMs { get; set; } = 500;

    public int ReconcileSeconds { get; set; } = 10;

    public int HealthyMarkSeconds { get; set; } = 60;

    public int StabilitySeconds { get; set; } = 180;

    public int StablePlacementSeconds { get; set; } = 8;

    // Layout intent capture.
    public bool AutoLearnInitialLayout { get; set; } = true;

    public bool AutoRestore { get; set; }

    public bool AutoApplyPending { get; set; } = true;

    public double StalePendingHours { get; set; } = 2.0;

    public bool OverlayEnabled { get; set; } = true;

    public bool OverlayVisible { get; set; } = true;

    public double? OverlayLeft { get; set; }

    public double? OverlayTop { get; set; }

    public double OverlayFontSize { get; set; } = 18;

    public UiTheme Theme { get; set; } = UiTheme.AnimatedVibrant;

    // Full "#AARRGGBB" strings only, so overlay colors never inherit the theme.
    public string OverlayForeground { get; set; } = "#E6FFFFFF";

    public string OverlayBackground { get; set; } = "#660B1D3A";

    // Global hotkey shortcuts; empty string disables the corresponding hotkey.
    public string OverlayHotkey { get; set; } = "Ctrl+Alt+O";

    public string CaptureHotkey { get; set; } = "Ctrl+Alt+C";

    public string PreviewHotkey { get; set; } = "Ctrl+Alt+P";

    public string RestoreHotkey { get; set; } = "Ctrl+Alt+R";

    public string ToggleMainHotkey { get; set; } = "Ctrl+Alt+W";

    public List<string> CaptureExcludeProcesses { get; set; } = new();

    public List<string> CaptureExcludeWindowClasses { get; set; } = new();

    public List<string> CaptureExcludeTitleContains { get; set; } = new();

    public int SnapshotRecentCount { get; set; } = SnapshotHistoryPolicy.DefaultRecentSnapshotCount;

    public int SnapshotRetentionDays { get; set; } = SnapshotHistoryPolicy.DefaultDailyRetentionDays;

    /// <summary>
    /// Computed on every access, so it follows the current user's local application data folder.
    /// </summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ProjectDeskRestore", "settings.json");

    /// <summary>Loads settings; a missing or corrupt file yields defaults (fail-safe).</summary>
    public static async Task<AppSettings> LoadAsync(string? path = null, CancellationToken cancellationToken = default)
    {
        path ??= DefaultPath;
        if (!File.Exists(path))
        {
            return new AppSettings();
        }

        try
        {
            await using var stream = File.OpenRead(path);
            // Properties missing from the JSON keep their initializer defaults, because the
            // deserializer builds a new instance and sets only what it finds; a literal null
            // document yields null, which is why the fallback is needed.
            return await JsonSerializer.DeserializeAsync<AppSettings>(stream, cancellationToken: cancellationToken).ConfigureAwait(false)
                ?? new AppSettings();
        }
        catch (JsonException)
        {
            // Only JsonException is caught, so I/O or permission errors from opening the file, and
            // cancellation, still reach the caller.
            return new AppSettings();
        }
    }

    public async Task SaveAsync(string? path = null, CancellationToken cancellationToken = default)
    {
        path ??= DefaultPath;
        // A bare file name has an empty directory part, so no folder is created and the file is
        // written relative to the current directory.
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // File.Create truncates any existing file before the new JSON is written.
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, this, cancellationToken: cancellationToken).ConfigureAwait(false);
    }
}
