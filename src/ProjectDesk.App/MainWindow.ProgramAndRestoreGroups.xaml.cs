/*
 * Declares the immutable records that group diagnostics rows by process and restore results by
 * outcome; their computed properties turn window counts and note text into header strings and
 * visibility values.
 */
using System.Windows;

namespace ProjectDesk.App;

public partial class MainWindow : Window
{
    /// <summary>Diagnostics rows grouped by executable (process), for the collapsible "by program" tree.</summary>
    private sealed record DiagnosticProgramGroup(
        string ProcessName,
        IReadOnlyList<DiagnosticWindowLine> Windows)
    {
        /// <summary>
        /// For a process with three windows the header reads "app  (3)", with two spaces before the
        /// count.
        /// </summary>
        public string Header => $"{ProcessName}  ({Windows.Count})";
        /// <summary>
        /// An empty group collapses its close-all button, so no action is offered for zero windows.
        /// </summary>
        public System.Windows.Visibility CloseAllVisibility => Windows.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        public string CloseAllLabel => $"Fechar todas as janelas ({Windows.Count})";
    }

    /// <summary>Collapsible block shown after restore (one per outcome category).</summary>
    private sealed record RestoreStatusGroup(
        string Title,
        IReadOnlyList<RestoreWindowLine> Windows,
        string Note,
        bool IsExpanded)
    {
        public string Header => $"{Title}  ({Windows.Count})";
        /// <summary>
        /// A note that is only whitespace also hides the note.
        /// </summary>
        public System.Windows.Visibility NoteVisibility => string.IsNullOrWhiteSpace(Note) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    }

    /// <summary>
    /// Every field, including Score, is held as a string rather than a number.
    /// </summary>
    private sealed record RestoreWindowLine(
        string Status,
        string Adapter,
        string Key,
        string Score,
        string Message);
}
