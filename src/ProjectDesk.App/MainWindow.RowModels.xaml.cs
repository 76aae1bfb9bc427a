/*
 * Defines the row and group models that MainWindow's lists bind to: pending windows grouped by app
 * and then by space, saved spaces, workspace cards and diagnostic windows grouped by space. The
 * group records compute their headers and visibility flags from their own window lists, so a
 * header count always matches the windows shown under it. WorkspaceRow is built only through
 * FromSummary, which turns a WorkspaceSummary into display text and brushes.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using ProjectDesk.Adapters.Chromium;
using ProjectDesk.Adapters.FileExplorer;
using ProjectDesk.Application.Capture;
using ProjectDesk.Application.Restore;
using ProjectDesk.Application.Workspaces;
using ProjectDesk.Domain.Enums;
using ProjectDesk.Domain.Results;
using ProjectDesk.Domain.Workspaces;
using ProjectDesk.Win32;

namespace ProjectDesk.App;

public partial class MainWindow : Window
{
    private sealed record PendingWindowLine(Guid EntryId, string Label, string? ArmedLabel);
    private sealed record PendingSpaceGroup(
        string SpaceName,
        int SortOrder,
        IReadOnlyList<PendingWindowLine> Windows)
    {
        /// <summary>
        /// The count follows two spaces, so a space named "Work" holding 3 windows shows "Work
        /// (3)".
        /// </summary>
        public string Header => $"{SpaceName}  ({Windows.Count})";
    }
    private sealed record PendingAppGroup(
        string AppName,
        int SortOrder,
        IReadOnlyList<PendingSpaceGroup> Spaces)
    {
        /// <summary>
        /// Sums across all spaces in the group, so spaces holding 2 and 3 windows give a
        /// WindowCount of 5, and the header shows that total.
        /// </summary>
        public int WindowCount => Spaces.Sum(s => s.Windows.Count);
        public string Header => $"{AppName}  ({WindowCount})";
    }
    private sealed record SpaceRow(
        Guid Id,
        string Name,
        int SortOrder,
        string UpdatedAtLabel);

    /// <summary>
    /// Properties are init-only, so a row is replaced rather than edited when its summary changes.
    /// </summary>
    private sealed class WorkspaceRow
    {
        public Guid Id { get; init; }
        public string Name { get; init; } = string.Empty;
        public string DetailLine { get; init; } = string.Empty;
        public string HealthLabel { get; init; } = string.Empty;
        public string HealthDetail { get; init; } = string.Empty;
        public Visibility HealthDetailVisibility { get; init; }
        public Brush AccentBrush { get; init; } = Brushes.Transparent;
        public Brush HealthBrush { get; init; } = Brushes.Gray;

        public static WorkspaceRow FromSummary(WorkspaceSummary summary)
        {
            // The capture time is converted to local time and formatted with the "g" short date
            // and time pattern. A workspace that has never been captured shows the placeholder
            // text instead.
            var capturedAt = summary.LastCapturedAt?.ToLocalTime().ToString("g") ?? "sem captura";
            var boundSpace = string.IsNullOrWhiteSpace(summary.BoundDesktopName) ? "sem área" : summary.BoundDesktopName;
            var description = string.IsNullOrWhiteSpace(summary.Description) ? null : summary.Description.Trim();
            // When a trimmed description is present, it leads the line and the monitor count is
            // dropped to keep the line short.
            var detailLine = description is null
                ? $"{boundSpace} · {summary.WindowCount} janela(s) · {summary.MonitorCount} monitor(es) · {capturedAt}"
                : $"{description} · {boundSpace} · {summary.WindowCount} janela(s) · {capturedAt}";

            return new WorkspaceRow
            {
                Id = summary.Id,
                Name = summary.Name,
                DetailLine = detailLine,
                HealthLabel = summary.HealthLabel,
                HealthDetail = summary.HealthDetail,
                HealthDetailVisibility = string.IsNullOrWhiteSpace(summary.HealthDetail)
                    ? Visibility.Collapsed
                    : Visibility.Visible,
                AccentBrush = ParseAccent(summary.AccentColor),
                HealthBrush = summary.Health switch
                {
                    WorkspaceHealth.Healthy => new SolidColorBrush(Color.FromRgb(20, 184, 166)),
                    WorkspaceHealth.Partial => new SolidColorBrush(Color.FromRgb(217, 119, 6)),
                    _ => new SolidColorBrush(Color.FromRgb(220, 38, 38))
                }
            };
        }

        private static Brush ParseAccent(string? accent)
        {
            if (!string.IsNullOrWhiteSpace(accent))
            {
                // ConvertFromString throws on text it cannot parse. The empty catch lets an
                // unparseable accent fall through to the default blue.
                try
                {
                    return new SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(accent!));
                }
                catch
                {
                }
            }

            return new SolidColorBrush(Color.FromRgb(0x3B, 0x82, 0xF6));
        }
    }

    private sealed record DiagnosticWindowLine(
        IntPtr Hwnd,
        string Process,
        string Adapter,
        string Title,
        string Monitor,
        string Placement,
        string SpaceName,
        Guid? DesktopId);

    private sealed record DiagnosticSpaceGroup(
        string SpaceName,
        IReadOnlyList<DiagnosticWindowLine> Windows,
        string Note = "",
        Guid? DesktopId = null)
    {
        public string Header => $"{SpaceName}  ({Windows.Count})";

        /// <summary>
        /// Hides the note line when Note is empty or whitespace, which is the default.
        /// </summary>
        public Visibility NoteVisibility => string.IsNullOrWhiteSpace(Note) ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// A group with no windows hides its close-all button. The label repeats the same count, so
        /// three windows read "Fechar todas as janelas (3)".
        /// </summary>
        public Visibility CloseAllVisibility => Windows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        public string CloseAllLabel => $"Fechar todas as janelas ({Windows.Count})";
    }
}
