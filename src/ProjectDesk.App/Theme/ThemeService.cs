using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ProjectDesk.Domain.Enums;

namespace ProjectDesk.App.Theme;

/// <summary>
/// Publishes the font and brushes the windows look up by key (Ws*, WarningBrush, MutedBrush) in the
/// application resources, and swaps the brushes per theme; DynamicResource users follow the swap,
/// FindResource users read the brush of the moment.
/// </summary>
public static class ThemeService
{
    // Order of the colours in every palette below.
    private static readonly string[] BrushKeys =
        ["WsBg", "WsBgPopup", "WsBgControl", "WsBorderMuted", "WsText", "WsTextMuted", "WsTextAmber", "WsAccent"];

    private static readonly Dictionary<UiTheme, string[]> Palettes = new()
    {
        [UiTheme.Light] = ["#F5F7FA", "#FFFFFF", "#EEF1F5", "#D0D5DD", "#1F2933", "#616E7C", "#B45309", "#2563EB"],
        [UiTheme.Dark] = ["#111827", "#1F2937", "#374151", "#4B5563", "#F3F4F6", "#9CA3AF", "#FBBF24", "#3B82F6"],
        [UiTheme.AnimatedVibrant] = ["#1E1B4B", "#1E1B4B", "#312E81", "#6366F1", "#F8FAFC", "#C7D2FE", "#FCD34D", "#EC4899"],
    };

    /// <summary>
    /// Must run before the first window loads: CaptureSummaryWindow reads WsFontUi as a
    /// StaticResource. Starts on the Dark palette until the saved theme is applied.
    /// </summary>
    public static void PrepareBrushes()
    {
        System.Windows.Application.Current.Resources["WsFontUi"] = new FontFamily("Segoe UI");
        Apply(UiTheme.Dark);
    }

    public static void Apply(UiTheme theme)
    {
        var resources = System.Windows.Application.Current.Resources;
        var palette = Palettes.TryGetValue(theme, out var chosen) ? chosen : Palettes[UiTheme.Dark];
        for (var i = 0; i < BrushKeys.Length; i++)
        {
            resources[BrushKeys[i]] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(palette[i]));
        }

        resources["WarningBrush"] = resources["WsTextAmber"];
        resources["MutedBrush"] = resources["WsTextMuted"];
        if (theme == UiTheme.AnimatedVibrant)
        {
            resources["WsBg"] = AnimatedBackground();
        }
    }

    /// <summary>
    /// Window background for AnimatedVibrant: a diagonal gradient whose first colour drifts between
    /// indigo and teal and back, forever.
    /// </summary>
    private static Brush AnimatedBackground()
    {
        var moving = new GradientStop(Color.FromRgb(0x1E, 0x1B, 0x4B), 0);
        var brush = new LinearGradientBrush(
            new GradientStopCollection { moving, new GradientStop(Color.FromRgb(0x4C, 0x1D, 0x95), 1) },
            new Point(0, 0),
            new Point(1, 1));
        moving.BeginAnimation(GradientStop.ColorProperty, new ColorAnimation(
            Color.FromRgb(0x1E, 0x1B, 0x4B), Color.FromRgb(0x0F, 0x76, 0x6E), TimeSpan.FromSeconds(8))
        {
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
        });
        return brush;
    }
}
