/*
 * Builds the summary dialog shown after a capture. It groups each non-global window snapshot by
 * its project space and lists an app kind and a label for every window. FromSnapshot does the
 * grouping and sorting, looks up space names and sort orders in the given dictionary, and builds
 * an optional warning when all Cursor windows share one space. The constructor then binds the
 * groups and fills the subtitle and footer.
 */
using System.Windows;
using System.Windows.Input;
using ProjectDesk.Domain.Entities;

namespace ProjectDesk.App;

/// <summary>Após Capturar: lista o que foi gravado por cada área, en vez de fechar em silêncio.</summary>
public partial class CaptureSummaryWindow : Window
{
    public sealed record WindowLine(string AppKind, string Label);
    /// <summary>
    /// Header shows the name and the count, e.g. "Api  (3)" for three windows.
    /// </summary>
    public sealed record SpaceGroup(string SpaceName, int SortOrder, IReadOnlyList<WindowLine> Windows)
    {
        public int WindowCount => Windows.Count;
        public string Header => $"{SpaceName}  ({WindowCount})";
    }

    public CaptureSummaryWindow(IReadOnlyList<SpaceGroup> groups, string? warning = null)
    {
        InitializeComponent();

        SpaceGroups.ItemsSource = groups;

        // The total is summed across groups, e.g. groups of 2 and 3 windows give "5 janela(s) em 2
        // área(s)".
        Subtitle.Text = groups.Count == 0
            ? "Nenhuma janela capturada nesta sessão."
            : $"{groups.Sum(g => g.WindowCount)} janela(s) em {groups.Count} área(s). Confira antes de reiniciar.";

        // The footer warning is only made visible when a non-blank warning is passed.
        if (!string.IsNullOrWhiteSpace(warning))
        {
            FooterWarning.Text = warning;
            FooterWarning.Visibility = Visibility.Visible;
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult throws InvalidOperationException when the window was opened with
        // Show rather than ShowDialog, so the catch closes it directly.
        try
        {
            DialogResult = true;
        }
        catch (InvalidOperationException)
        {
            Close();
        }
    }

    public static CaptureSummaryWindow FromSnapshot(
        SessionSnapshot snapshot,
        IReadOnlyDictionary<Guid, ProjectSpace> spacesById)
    {
        // Global windows are left out of the groups but still count toward the Cursor warning
        // below.
        var groups = snapshot.WindowSnapshots
            .Where(w => !w.IsGlobal)
            .GroupBy(w => w.ProjectSpaceId)
            .Select(g =>
            {
                // A space id missing from the dictionary gets "Área desconhecida" and int.MaxValue
                // as its order, so such groups sort last.
                spacesById.TryGetValue(g.Key, out var space);
                var spaceName = space?.Name ?? "Área desconhecida";
                var sortOrder = space?.SortOrder ?? int.MaxValue;

                var lines = g
                    .OrderBy(w => AdapterOrder(w.AdapterId))
                    .ThenBy(w => FormatLabel(w), StringComparer.OrdinalIgnoreCase)
                    .Select(w => new WindowLine(FormatAppKind(w), FormatLabel(w)))
                    .ToList();

                return new SpaceGroup(spaceName, sortOrder, lines);
            })
            .OrderBy(g => g.SortOrder)
            .ThenBy(g => g.SpaceName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        string? warning = null;
        var cursorCount = snapshot.WindowSnapshots.Count(w => w.AdapterId == "cursor");
        // Needs at least two Cursor windows. Their space names are looked up with "?" for unknown
        // ids and compared ignoring case, and only a single distinct name triggers the warning.
        if (cursorCount >= 2)
        {
            var spaceNames = snapshot.WindowSnapshots
                .Where(w => w.AdapterId == "cursor")
                .Select(w => spacesById.TryGetValue(w.ProjectSpaceId, out var s) ? s.Name : "?")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            if (spaceNames.Length == 1)
                warning = $"⚠ Todos os Cursors estão em \"{spaceNames[0]}\". Se não for intencional, mova as janelas e capture de novo.";
        }

        return new CaptureSummaryWindow(groups, warning);
    }

    /// <summary>
    /// The id is lowercased here, so "Cursor" ranks 0, although the formatters below compare ids
    /// case-sensitively. Unknown adapters rank 9.
    /// </summary>
    private static int AdapterOrder(string adapterId) => adapterId.ToLowerInvariant() switch
    {
        "cursor" => 0,
        "generic" => 1,
        "chrome" or "chromium" or "edge" => 2,
        "explorer" or "fileexplorer" => 3,
        "word" => 4,
        _ => 9
    };

    /// <summary>Rótulo curto do tipo: "Cursor", "Chrome", "Explorer", "Notepad"…</summary>
    private static string FormatAppKind(WindowSnapshot w)
    {
        if (w.AdapterId == "cursor")
            return "Cursor";
        if (w.AdapterId is "chromium" or "chrome" or "edge")
            return "Chrome";
        if (w.AdapterId is "explorer" or "fileexplorer")
            return "Explorer";
        if (w.AdapterId == "word")
            return "Word";
        // Notepad is recognised by its process name or by a title containing "Bloco de notas".
        // Otherwise the process name, cut to 12 characters, is used.
        if (string.Equals(w.ProcessName, "Notepad", StringComparison.OrdinalIgnoreCase)
            || (w.WindowTitle?.Contains("Bloco de notas", StringComparison.OrdinalIgnoreCase) ?? false))
            return "Notepad";
        if (!string.IsNullOrWhiteSpace(w.ProcessName))
            return Truncate(w.ProcessName, 12);
        return "App";
    }

    /// <summary>O que identifica ESTA janela: repo do Cursor, ou o caminho do Explorer.</summary>
    private static string FormatLabel(WindowSnapshot w)
    {
        if (w.AdapterId == "cursor")
        {
            var raw = w.LogicalWindowKey;
            // Strips the prefix so "cursor|repo" gives "repo".
            if (raw.StartsWith("cursor|", StringComparison.OrdinalIgnoreCase))
                raw = raw.Substring("cursor|".Length);
            return Truncate(raw, 64);
        }

        if (w.AdapterId is "explorer" or "fileexplorer")
        {
            var raw = w.LogicalWindowKey;
            if (raw.StartsWith("explorer|", StringComparison.OrdinalIgnoreCase))
            {
                // Takes the second pipe-separated part, so "explorer|C:\x|1" gives "C:\x". Keys
                // without that prefix fall through to the title.
                var parts = raw.Split('|');
                if (parts.Length >= 2)
                    return Truncate(parts[1], 64);
            }
        }

        var title = w.WindowTitle?.Trim();
        if (!string.IsNullOrWhiteSpace(title))
            return Truncate(title, 64);
        return Truncate(w.LogicalWindowKey, 64);
    }

    /// <summary>
    /// The result never exceeds max characters: 70 characters with max 64 keep 63 and add "…".
    /// </summary>
    private static string Truncate(string value, int max) =>
        value.Length <= max ? value : value[..(max - 1)] + "…";
}
