using System.Windows;
using System.Windows.Controls;
using ProjectDesk.Application.Restore;

namespace ProjectDesk.App;

/// <summary>
/// Shows a restore plan before it runs: one row per saved window with its toggle, the counters of
/// what the enabled rows will do, and the session's consistency warning.
/// </summary>
public partial class RestorePreviewWindow : Window
{
    private readonly RestorePreviewSession _session;

    /// <param name="previewOnly">
    /// Closing without confirming reports PreviewClosed when the window was opened as a preview,
    /// Cancelled when it was opened to restore.
    /// </param>
    public RestorePreviewWindow(RestorePreviewSession session, bool previewOnly)
    {
        InitializeComponent();
        _session = session;
        Outcome = previewOnly ? RestorePlanConfirmed.PreviewClosed : RestorePlanConfirmed.Cancelled;
        PreviewRows.ItemsSource = session.Rows;
        var globalAlerts = session.Plan.GlobalAlerts.Select(a => a.Message).ToList();
        if (globalAlerts.Count > 0)
        {
            Subtitle.Text += "\n" + string.Join("\n", globalAlerts);
        }

        UpdateSummary();
    }

    public RestorePlanConfirmed Outcome { get; private set; }

    private void Row_Click(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox { DataContext: RestorePreviewRow row } box)
        {
            _session.SetEnabled(row.WindowSnapshotId, box.IsChecked == true);
            UpdateSummary();
        }
    }

    private void UpdateSummary()
    {
        var c = _session.Counters;
        CountersText.Text =
            $"Reutilizar: {c.Reused} · Iniciar: {c.Launched} · Mover: {c.Moved} · Criar área: {c.CreateDesktop} · " +
            $"Aguardar: {c.WaitForWindow} · Ação do usuário: {c.RequireUser} · Ambíguas: {c.Ambiguous} · " +
            $"Ignoradas: {c.Ignored} · Erros: {c.Errors}";
        WarningText.Text = _session.ConsistencyWarning ?? string.Empty;
        WarningText.Visibility = _session.ConsistencyWarning is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Execute_Click(object sender, RoutedEventArgs e)
    {
        Outcome = RestorePlanConfirmed.Execute;
        DialogResult = true;
    }
}
