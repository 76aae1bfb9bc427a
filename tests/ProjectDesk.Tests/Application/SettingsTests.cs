/*
 * Tests AppSettings persistence and the capture privacy filter built from its exclusion lists.
 * Settings must round-trip through a JSON file unchanged, and a missing, malformed or null file
 * must load as defaults. The filter cases show how process, executable, title and window-class
 * exclusions match.
 */
using ProjectDesk.Application.Capture;
using ProjectDesk.Application.Settings;
using ProjectDesk.Domain.Enums;

namespace ProjectDesk.Tests.Application;

public sealed class SettingsTests
{
    [Fact]
    public async Task Settings_saved_to_a_file_load_back_unchanged()
    {
        // The nested subfolder is not created by the test, so saving has to create the parent
        // directory.
        var path = Path.Combine(TestEnvironment.NewFolder(), "nested", "settings.json");
        var settings = new AppSettings
        {
            Theme = UiTheme.Dark, CaptureHotkey = "", OverlayLeft = 12.5, SnapshotRecentCount = 7, AutoRestore = true,
            CaptureExcludeProcesses = ["keepass"], CaptureExcludeTitleContains = ["Banco"]
        };

        await settings.SaveAsync(path);

        // strict: true also fails if either object has members the other lacks.
        Assert.Equivalent(settings, await AppSettings.LoadAsync(path), strict: true);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    [InlineData("null")]
    public async Task Missing_or_corrupt_settings_load_as_defaults(string? content)
    {
        var path = Path.Combine(TestEnvironment.NewFolder(), "settings.json");
        // A null case writes no file at all, covering a missing file alongside invalid JSON and a
        // JSON null.
        if (content is not null)
            File.WriteAllText(path, content);

        Assert.Equivalent(new AppSettings(), await AppSettings.LoadAsync(path), strict: true);
    }

    [Theory]
    [InlineData("KeePass", "C:/Apps/x.exe", "Cofre", "Wnd", true)]
    [InlineData("other", "C:/Apps/KeePass.exe", "Cofre", "Wnd", true)]
    [InlineData("keepassxc", null, "Cofre", "Wnd", false)]
    [InlineData("chrome", null, "Meu banco - Chrome", "Wnd", true)]
    [InlineData("signal", null, "Signal", "SIGNALWINDOW", true)]
    [InlineData("signal", null, "Signal", "SignalWindow2", false)]
    public void Privacy_filter_from_settings_skips_excluded_windows(string process, string? exe, string title, string className, bool skip)
    {
        // The process entry has spaces and an extension yet matches the process "KeePass" and an
        // exe path ending in KeePass.exe, but not "keepassxc"; titles match by case-insensitive
        // substring ("BANCO" in "Meu banco"); class names match whole but case-insensitively, so
        // "SignalWindow2" is not skipped.
        var settings = new AppSettings
        {
            CaptureExcludeProcesses = [" keepass.exe "],
            CaptureExcludeWindowClasses = ["SignalWindow"],
            CaptureExcludeTitleContains = ["BANCO"]
        };

        Assert.Equal(skip, CapturePrivacyFilter.FromSettings(settings).ShouldSkip(process, exe, title, className));
    }
}
