/*
 * Drives the settings tab and the dashboard refresh of the main window. The handlers cover theme
 * preview, Chromium Native Messaging diagnostics, and copying a registration command. They also
 * cover validation and saving of settings, and local data actions such as export and clearing
 * history. Saving loads the persisted settings and overwrites them from the controls. It then
 * validates privacy fields and hotkeys before anything is persisted, and saves only after a
 * pending overlay edit commits. After saving, it pushes the new values to overlay, hotkeys,
 * startup registration, monitoring, history and the layout enforcer. RefreshAsync finally reloads
 * settings from storage and repopulates every control, so the UI reflects what was actually
 * stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ProjectDesk.Adapters.Abstractions;
using ProjectDesk.Application.Composition;
using ProjectDesk.Application.Settings;
using ProjectDesk.App.Overlay;
using ProjectDesk.App.Theme;
using ProjectDesk.Application.Restore;
using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Enums;
using ProjectDesk.Infrastructure.Startup;

namespace ProjectDesk.App;

public partial class MainWindow : Window
{
    private void ThemeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips events raised before the window has loaded, for example while XAML assigns the
        // initial selection. Choosing an item here only previews the theme; it is persisted by
        // SaveSettings_Click.
        if (!IsLoaded || ThemeCombo.SelectedItem is not ComboBoxItem item)
        {
            return;
        }

        // The item's Tag must hold a UiTheme name; a missing or unmatched tag leaves the current
        // theme untouched.
        if (!Enum.TryParse<UiTheme>(item.Tag?.ToString(), out var theme))
        {
            return;
        }

        ThemeService.Apply(theme);
    }

    private void ChromiumNmRefresh_Click(object sender, RoutedEventArgs e) => RefreshChromiumNmStatus();

    private void ChromiumNmCopyRegister_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A null result means no source tree was found above the executable, so the paths
            // below are built from the application base directory instead.
            var repo = FindRepoRoot();
            var hostExe = Path.Combine(
                repo ?? AppContext.BaseDirectory,
                "src",
                "ProjectDesk.NativeMessagingHost",
                "bin",
                "Release",
                "net10.0-windows",
                "ProjectDesk.NativeMessagingHost.exe");

            // When no Release build of the host exists under the source tree, the host executable
            // beside the running app is used.
            if (!File.Exists(hostExe))
            {
                hostExe = Path.Combine(AppContext.BaseDirectory, "ProjectDesk.NativeMessagingHost.exe");
            }

            var script = Path.Combine(repo ?? AppContext.BaseDirectory, "src", "ProjectDesk.Installer", "Register-NativeMessaging.ps1");
            // Paths are quoted so directories with spaces survive. The extension ID is a literal
            // placeholder that the user must replace before running the command.
            var cmd =
                $"powershell -NoProfile -ExecutionPolicy Bypass -File \"{script}\" -HostExePath \"{hostExe}\" -ExtensionId \"<COLE_O_ID_AQUI>\"";
            // Any failure here, including clipboard access, is caught below and only reported in
            // StatusLine.
            Clipboard.SetText(cmd);
            ChromiumNmStatus.Text = "Comando de registro copiado. Substitua <COLE_O_ID_AQUI> pelo ID da extensão e execute no PowerShell.";
            StatusLine.Text = "Comando Native Messaging copiado.";
        }
        catch (Exception ex)
        {
            StatusLine.Text = ex.Message;
        }
    }

    private void RefreshChromiumNmStatus()
    {
        try
        {
            var diag = Adapters.Chromium.BrowserWindowStateStore.GetDiagnostics();
            // A zero window count together with no write time is read as "the extension never
            // wrote state". A zero count with a timestamp still falls through and shows "0
            // janela(s)".
            if (diag.WindowCount == 0 && diag.LastWriteUtc is null)
            {
                ChromiumNmStatus.Text =
                    "Sem dados da extensão. Carregue extensions/chromium e registre o host (docs/adapters.md).";
                return;
            }

            // TimeSpan.MaxValue marks an unknown write time so the next step can pick the
            // "desconhecido" text. For example, a write 130 seconds ago gives about 2.17 minutes,
            // formatted as "2 min atrás".
            var age = diag.LastWriteUtc is { } last
                ? DateTimeOffset.UtcNow - last
                : TimeSpan.MaxValue;
            var ageText = age == TimeSpan.MaxValue
                ? "desconhecido"
                : $"{age.TotalMinutes:0} min atrás";
            ChromiumNmStatus.Text =
                $"{diag.WindowCount} janela(s) no estado NM · última gravação {ageText} · {diag.StorePath}";
        }
        catch (Exception ex)
        {
            ChromiumNmStatus.Text = "Falha ao ler estado NM: " + ex.Message;
        }
    }

    /// <summary>
    /// Walks up from the base directory toward the filesystem root. It returns the first directory
    /// holding the solution file or an extensions/chromium folder, or null if it reaches the root
    /// without a match.
    /// </summary>
    private static string? FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null)
        {
            if (File.Exists(Path.Combine(dir.FullName, "ProjectDesk.slnx"))
                || Directory.Exists(Path.Combine(dir.FullName, "extensions", "chromium")))
            {
                return dir.FullName;
            }

            dir = dir.Parent;
        }

        return null;
    }

    private async void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        // Starts from the stored settings, so any values this tab does not overwrite keep their
        // persisted values.
        var settings = await AppSettings.LoadAsync();
        settings.MonitoringEnabled = MonitoringCheck.IsChecked == true;
        settings.StartWithWindows = StartWithWindowsCheck.IsChecked == true;
        settings.AutoApplyPending = AutoApplyCheck.IsChecked == true;
        settings.AutoRestore = AutoRestoreCheck.IsChecked == true;
        // With no selection or an unparsable tag, the saved theme falls back to Dark.
        if (ThemeCombo.SelectedItem is ComboBoxItem themeItem
            && Enum.TryParse<UiTheme>(themeItem.Tag?.ToString(), out var chosenTheme))
        {
            settings.Theme = chosenTheme;
        }
        else
        {
            settings.Theme = UiTheme.Dark;
        }

        // Validation runs before anything is applied or saved. On failure the method returns and
        // nothing is persisted.
        if (!TryReadPrivacySettingsFromUi(settings, out var privacyError))
        {
            StatusLine.Text = privacyError ?? "Configurações de privacidade inválidas.";
            MessageBox.Show(privacyError ?? "Configurações de privacidade inválidas.", "WorkspaceRestore",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The theme is applied before hotkey validation, so a hotkey error leaves the new theme
        // visible but not saved.
        ThemeService.Apply(settings.Theme);
        WriteOverlaySettingsFromUi(settings);
        // On success the normalized hotkey strings are written into settings, and the lines below
        // echo them back into the text boxes.
        if (!TryNormalizeHotkeysFromUi(settings, out var hotkeyValidationError))
        {
            HotkeyStatusText.Text = hotkeyValidationError ?? "Atalhos inválidos.";
            HotkeyStatusText.Foreground = (Brush)FindResource("WarningBrush");
            StatusLine.Text = "Configurações não salvas: corrija os atalhos.";
            MessageBox.Show(hotkeyValidationError ?? "Atalhos inválidos.", "WorkspaceRestore",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        CaptureHotkeyBox.Text = settings.CaptureHotkey;
        PreviewHotkeyBox.Text = settings.PreviewHotkey;
        RestoreHotkeyBox.Text = settings.RestoreHotkey;
        ToggleMainHotkeyBox.Text = settings.ToggleMainHotkey;
        OverlayHotkeyBox.Text = settings.OverlayHotkey;
        // A pending overlay edit is committed before saving. If the commit throws, the method
        // returns before SaveAsync, so no settings are written.
        if (_overlay.IsEditing)
        {
            try
            {
                await _overlay.CommitEditAsync(settings);
            }
            catch (Exception ex)
            {
                StatusLine.Text = "Falha ao salvar overlay: " + ex.Message;
                return;
            }
        }

        SetOverlayEditModeUi(false);
        // Settings are saved first and then applied to the overlay and global hotkeys. The errors
        // collected below therefore come from this registration pass.
        await settings.SaveAsync();
        await _overlay.ApplyAsync(settings);
        _globalHotkeys?.Apply(settings);
        // Overlay and global hotkey errors are merged into one warning line; with none, a neutral
        // confirmation is shown.
        var hotkeyNotes = new List<string>();
        if (!string.IsNullOrWhiteSpace(_overlay.LastHotkeyError))
        {
            hotkeyNotes.Add(_overlay.LastHotkeyError);
        }

        var ghErrors = _globalHotkeys?.LastRegistrationErrors;
        if (ghErrors is { Count: > 0 })
        {
            hotkeyNotes.AddRange(ghErrors);
        }

        if (hotkeyNotes.Count > 0)
        {
            HotkeyStatusText.Text = string.Join(" ", hotkeyNotes);
            HotkeyStatusText.Foreground = (Brush)FindResource("WarningBrush");
        }
        else
        {
            HotkeyStatusText.Text = "Atalhos salvos e registrados.";
            HotkeyStatusText.Foreground = (Brush)FindResource("MutedBrush");
        }

        try
        {
            // Startup registration is changed only when an executable path resolves. An empty path
            // skips both registering and unregistering.
            var exePath = App.ResolveAppExecutablePath();
            if (!string.IsNullOrWhiteSpace(exePath))
            {
                if (settings.StartWithWindows)
                {
                    StartupRegistration.EnsureRegistered(exePath, "--tray-only");
                }
                else
                {
                    StartupRegistration.Unregister();
                }
            }
        }
        catch (Exception ex)
        {
            // Settings are already saved at this point. Returning here skips the monitoring,
            // history and auto-apply updates below, but still reloads the UI.
            StatusLine.Text = "Configurações salvas, mas falha no Startup: " + ex.Message;
            await RefreshAsync();
            return;
        }

        if (settings.MonitoringEnabled)
        {
            _services.Monitoring.Start();
        }
        else
        {
            _services.Monitoring.Pause();
        }

        // Passes the validated snapshot limits to history retention.
        _services.History.Configure(settings.SnapshotRecentCount, settings.SnapshotRetentionDays);

        await ApplyAutoApplyStateAsync(settings.AutoApplyPending);
        StatusLine.Text = hotkeyNotes.Count > 0
            ? "Configurações salvas, com aviso nos atalhos."
            : "Configurações salvas.";
        // Reloads from storage so the controls show the values that were actually persisted.
        await RefreshAsync();
    }

    /// <summary>
    /// The three exclusion lists are written into settings before any number is checked. The two
    /// counts are stored only when both parse and fall in range. For example, " 30 " trims to 30
    /// and is accepted, while "0" or "501" for the recent count is rejected.
    /// </summary>
    private bool TryReadPrivacySettingsFromUi(AppSettings settings, out string? error)
    {
        error = null;
        settings.CaptureExcludeProcesses = Application.Capture.CapturePrivacyFilter.ParseList(
            PrivacyExcludeProcessesBox.Text).ToList();
        settings.CaptureExcludeWindowClasses = Application.Capture.CapturePrivacyFilter.ParseList(
            PrivacyExcludeClassesBox.Text).ToList();
        settings.CaptureExcludeTitleContains = Application.Capture.CapturePrivacyFilter.ParseList(
            PrivacyExcludeTitlesBox.Text).ToList();

        if (!int.TryParse(SnapshotRecentCountBox.Text.Trim(), out var recentCount) || recentCount < 1 || recentCount > 500)
        {
            error = "Snapshots recentes deve ser um número entre 1 e 500.";
            return false;
        }

        if (!int.TryParse(SnapshotRetentionDaysBox.Text.Trim(), out var retentionDays)
            || retentionDays < 1 || retentionDays > 3650)
        {
            error = "Retenção (dias) deve ser um número entre 1 e 3650.";
            return false;
        }

        settings.SnapshotRecentCount = recentCount;
        settings.SnapshotRetentionDays = retentionDays;
        return true;
    }

    /// <summary>
    /// Mirrors TryReadPrivacySettingsFromUi, turning the stored lists back into text through
    /// FormatList.
    /// </summary>
    private void LoadPrivacySettingsUi(AppSettings settings)
    {
        PrivacyExcludeProcessesBox.Text = Application.Capture.CapturePrivacyFilter.FormatList(settings.CaptureExcludeProcesses);
        PrivacyExcludeClassesBox.Text = Application.Capture.CapturePrivacyFilter.FormatList(settings.CaptureExcludeWindowClasses);
        PrivacyExcludeTitlesBox.Text = Application.Capture.CapturePrivacyFilter.FormatList(settings.CaptureExcludeTitleContains);
        SnapshotRecentCountBox.Text = settings.SnapshotRecentCount.ToString();
        SnapshotRetentionDaysBox.Text = settings.SnapshotRetentionDays.ToString();
    }

    private void PrivacyOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _services.LocalData.OpenDataFolder();
            StatusLine.Text = "Pasta de dados aberta.";
        }
        catch (Exception ex)
        {
            StatusLine.Text = "Falha ao abrir pasta: " + ex.Message;
        }
    }

    private async void PrivacyExport_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the StatusLine and MessageBox
            // calls below require.
            var path = await _services.LocalData.ExportZipAsync().ConfigureAwait(true);
            StatusLine.Text = "Exportação salva: " + path;
            MessageBox.Show(
                "Arquivo criado:\n" + path + "\n\nPode conter títulos e paths sensíveis — trate o ZIP como privado.",
                "WorkspaceRestore",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            StatusLine.Text = "Falha na exportação: " + ex.Message;
            MessageBox.Show(ex.Message, "WorkspaceRestore", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void PrivacyClearSnapshots_Click(object sender, RoutedEventArgs e)
    {
        // Only an explicit Yes continues; closing the dialog or answering No leaves the history
        // untouched.
        if (MessageBox.Show(
                "Apagar histórico de capturas não protegidas pelo layout contínuo?\n\n"
                + "Workspaces e configurações são mantidos.",
                "WorkspaceRestore",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            var deleted = await _services.LocalData.ClearUnprotectedSnapshotsAsync().ConfigureAwait(true);
            // A count of zero means every snapshot was protected or the history was already empty.
            StatusLine.Text = deleted == 0
                ? "Nenhum snapshot removível (todos protegidos ou já vazios)."
                : $"{deleted} snapshot(s) removido(s).";
            await RefreshAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            StatusLine.Text = "Falha ao limpar histórico: " + ex.Message;
        }
    }

    private void PrivacyClearBrowser_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(
                "Apagar browser-state.json (URL/título das abas Chromium)?",
                "WorkspaceRestore",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // The result tells whether a browser state file existed to delete. The NM status is
            // refreshed afterwards because the store it reads was just cleared.
            var deleted = _services.LocalData.ClearBrowserState();
            StatusLine.Text = deleted ? "Estado do navegador apagado." : "Nenhum browser-state.json encontrado.";
            RefreshChromiumNmStatus();
        }
        catch (Exception ex)
        {
            StatusLine.Text = "Falha ao apagar estado do navegador: " + ex.Message;
        }
    }

    /// <summary>
    /// When enabled, starts the enforcer if it is stopped and reloads the active layout, passing
    /// the startup reconciliation flag through. A reload error is only shown as a warning and
    /// leaves the enforcer running. When disabled, the enforcer is stopped.
    /// </summary>
    public async Task ApplyAutoApplyStateAsync(bool enabled, bool startupReconciliation = false)
    {
        if (enabled)
        {
            if (!_services.LayoutEnforcer.IsRunning)
            {
                _services.LayoutEnforcer.Start();
            }

            try
            {
                await _services.LayoutEnforcer.ReloadActiveAsync(
                    CancellationToken.None,
                    startupReconciliation);
            }
            catch (Exception ex)
            {
                StatusLine.Text = "Layout contínuo iniciado com aviso: " + ex.Message;
            }
            return;
        }

        _services.LayoutEnforcer.Stop();
    }

    private async Task RefreshAsync(bool fullReconcile = false)
    {
        var settings = await AppSettings.LoadAsync();
        MonitoringCheck.IsChecked = settings.MonitoringEnabled;
        StartWithWindowsCheck.IsChecked = settings.StartWithWindows;
        AutoApplyCheck.IsChecked = settings.AutoApplyPending;
        AutoRestoreCheck.IsChecked = settings.AutoRestore;
        LoadPrivacySettingsUi(settings);
        LoadOverlaySettingsUi(settings);

        // Setting SelectedItem can fire ThemeCombo_SelectionChanged. The unconditional Apply below
        // also covers a stored theme that matches no combo item.
        foreach (ComboBoxItem item in ThemeCombo.Items)
        {
            if (item.Tag?.ToString() == settings.Theme.ToString())
            {
                ThemeCombo.SelectedItem = item;
                break;
            }
        }

        ThemeService.Apply(settings.Theme);
        RefreshChromiumNmStatus();

        await _services.Snapshots.GetLatestAsync();
        var projects = await _services.ProjectSpaces.ListAsync();
        var (windows, liveAppCount, enabledSpaces) = await RefreshDashboardCardsAsync().ConfigureAwait(true);
        // A stalled virtual desktop service replaces the window, program and area counts with a
        // warning.
        StatusLine.Text = _services.VirtualDesktopStalled
            ? "Áreas de trabalho não estão respondendo — algumas janelas podem não ser classificadas"
            : $"Pronto — {windows.Count} janelas / {liveAppCount} programas / {enabledSpaces} áreas";

        // Closed spaces are those disabled, not deleted and not global. They are listed newest
        // first, with ties ordered by name without regard to case.
        var closedSpaces = projects
            .Where(p => !p.IsEnabled && !p.IsDeleted && !p.IsGlobalSpace)
            .OrderByDescending(p => p.UpdatedAt)
            .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .Select(p => new SpaceRow(p.Id, p.Name, p.SortOrder, p.UpdatedAt.ToLocalTime().ToString("g")))
            .ToList();
        ClosedSpacesGrid.ItemsSource = closedSpaces;
        // The empty-state label and the grid are toggled as opposites, so exactly one of them is
        // visible.
        ClosedSpacesEmpty.Visibility = closedSpaces.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ClosedSpacesGrid.Visibility = closedSpaces.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        await RefreshWorkspacesUiAsync().ConfigureAwait(true);

        await RefreshPendingInternalAsync();

        // Only a full reconcile classifies windows by area. Otherwise a placeholder summary is
        // shown and both empty-state labels are hidden.
        if (fullReconcile)
        {
            await RefreshDiagnosticsInternalAsync(windows).ConfigureAwait(true);
        }
        else
        {
            DiagnosticSummary.Text =
                $"{windows.Count} janela(s). Clique em Atualizar para classificar por área.";
            ProgramsSummary.Text = DiagnosticSummary.Text;
            LiveWindowsEmpty.Visibility = Visibility.Collapsed;
            ProgramsEmpty.Visibility = Visibility.Collapsed;
        }
    }

    private async Task RefreshPendingInternalAsync()
    {
        var rows = await _services.LayoutEnforcer.GetPendingRowsAsync();
        var spaces = await _services.ProjectSpaces.ListAsync();
        // Maps each space name, ignoring case, to the smallest SortOrder among spaces sharing it.
        // For example, "Docs" with 3 and "docs" with 1 map to 1.
        var spaceSortByName = spaces
            .GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Min(s => s.SortOrder), StringComparer.OrdinalIgnoreCase);
        var groups = BuildPendingGroups(rows, spaceSortByName);

        PendingGroups.ItemsSource = groups;
        PendingEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        PendingApplyButton.IsEnabled = rows.Count > 0;
        PendingDismissAllButton.IsEnabled = rows.Count > 0;
        // Chooses among three texts: no pending rows, rows waiting while the enforcer runs, or
        // rows held because automatic sending is paused.
        PendingSummary.Text = rows.Count == 0
            ? "Nenhuma pendência — o layout desejado está cumprido ou ainda não foi definido."
            : _services.LayoutEnforcer.IsRunning
                ? $"{rows.Count} janela(s) em {groups.Count} programa(s), aguardando o programa abrir."
                : $"{rows.Count} janela(s) em {groups.Count} programa(s) — envio automático pausado, use Aplicar agora.";
    }

}
