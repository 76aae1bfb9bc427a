/*
 * Acts as the WPF application object for the tray-based workspace restorer and wires every part of
 * it together. OnStartup installs the crash handlers and calls StartCore, which builds the shared
 * services, the main window, the overlay, the global hotkeys and the tray. Slower work is left to
 * InitializeAfterUiAsync, which runs after the window can show. A message hook and a power-mode
 * handler forward session-end, display and suspend/resume events to the session lifecycle
 * services. OnExit unhooks those handlers, settles any session end that is still pending, and
 * disposes everything.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;
using ProjectDesk.App.Hotkeys;
using ProjectDesk.App.Overlay;
using ProjectDesk.App.Theme;
using ProjectDesk.App.Tray;
using ProjectDesk.Application.Composition;
using ProjectDesk.Application.Lifecycle;
using ProjectDesk.Application.Settings;
using ProjectDesk.Domain.Enums;
using ProjectDesk.Infrastructure.Startup;
using WpfApp = System.Windows.Application;

namespace ProjectDesk.App;

public partial class App : WpfApp
{
    /// <summary>
    /// Stays null until StartCore reaches AppServices.CreateDefault, so the hook and the power
    /// handler check it before doing any work.
    /// </summary>
    private AppServices? _services;
    private TrayIconService? _tray;
    private MainWindow? _mainWindow;
    private DesktopOverlayController? _overlay;
    private GlobalHotkeyService? _globalHotkeys;
    /// <summary>
    /// Kept so that OnExit can remove the same hook it added.
    /// </summary>
    private HwndSource? _sessionMessageSource;
    private const int WmQueryEndSession = 0x0011;
    private const int WmEndSession = 0x0016;
    private const int WmDisplayChange = 0x007E;
    /// <summary>
    /// ENDSESSION_LOGOFF bit in the lParam of WM_QUERYENDSESSION; when it is clear, the hook
    /// reports the end as "Shutdown".
    /// </summary>
    private const long EndSessionLogoff = 0x80000000;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Marking the exception handled keeps the UI-thread exception from ending the process; the
        // user sees the message and the crash log path instead.
        DispatcherUnhandledException += (_, args) =>
        {
            LogCrash("DispatcherUnhandledException", args.Exception);
            MessageBox.Show(
                $"Erro inesperado:\n\n{args.Exception.Message}\n\nDetalhes em:\n{CrashLogPath()}",
                "WorkspaceRestore",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            args.Handled = true;
        };
        // This handler cannot stop the process from ending, so it only logs, and it skips
        // exception objects that are not Exception instances.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex)
            {
                LogCrash("UnhandledException", ex);
            }
        };
        // SetObserved keeps faulted fire-and-forget tasks from escalating once they have been
        // logged.
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            LogCrash("UnobservedTaskException", args.Exception);
            args.SetObserved();
        };

        // Any failure while building services or UI is logged and shown, and the app then exits
        // with code 1.
        try
        {
            StartCore(e);
        }
        catch (Exception ex)
        {
            LogCrash("OnStartup", ex);
            MessageBox.Show(
                $"Falha ao iniciar o WorkspaceRestore:\n\n{ex.Message}\n\nDetalhes em:\n{CrashLogPath()}",
                "WorkspaceRestore",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    private void StartCore(StartupEventArgs e)
    {
        // Brushes are prepared before any theme is applied; settings are loaded by blocking on the
        // UI thread, and any failure falls back to the dark theme.
        ThemeService.PrepareBrushes();
        try
        {
            var settings = AppSettings.LoadAsync().GetAwaiter().GetResult();
            ThemeService.Apply(settings.Theme);
        }
        catch
        {
            ThemeService.Apply(UiTheme.Dark);
        }

        _services = AppServices.CreateDefault([
            new ProjectDesk.Adapters.FileExplorer.FileExplorerAdapter(),
            new ProjectDesk.Adapters.Cursor.CursorAdapter(),
            new ProjectDesk.Adapters.Word.WordAdapter(),
            new ProjectDesk.Adapters.Chromium.ChromiumAdapter(),
            new ProjectDesk.Adapters.Generic.GenericAdapter()
        ]);

        // Construction order matters: MainWindow needs the overlay, the hotkey service needs the
        // window, and the tray needs both the services and the window.
        _overlay = new DesktopOverlayController(_services.VirtualDesktops);
        _mainWindow = new MainWindow(_services, _overlay);
        MainWindow = _mainWindow;
        _globalHotkeys = new GlobalHotkeyService(_mainWindow);
        _mainWindow.AttachGlobalHotkeys(_globalHotkeys);
        _tray = new TrayIconService(_services, _mainWindow);

        // EnsureHandle creates the HWND without showing the window, so the session hook works even
        // when the app starts hidden with --tray-only.
        var hwnd = new WindowInteropHelper(_mainWindow).EnsureHandle();
        _sessionMessageSource = HwndSource.FromHwnd(hwnd);
        _sessionMessageSource?.AddHook(SessionMessageHook);
        SystemEvents.PowerModeChanged += OnPowerModeChanged;

        // Autostart passes --tray-only (see ApplyStartupRegistration), so a boot launch stays in
        // the tray.
        var startHidden = e.Args.Contains("--tray-only", StringComparer.OrdinalIgnoreCase);
        if (!startHidden)
        {
            // Mostra a janela assim que a primeira tela entra — antes de varrer monitores/arquivos.
            _mainWindow.Show();
            _tray.AnnouncePresence("WorkspaceRestore em execução. A janela pode ser fechada — o app continua na bandeja.");
        }

        // Not awaited, which lets StartCore return and the UI start; InitializeAfterUiAsync
        // catches and reports its own exceptions.
        _ = InitializeAfterUiAsync(e);
    }

    /// <summary>
    /// Always leaves handled false and returns zero so that WPF still processes every message;
    /// nothing happens until the session lifecycle service exists.
    /// </summary>
    private IntPtr SessionMessageHook(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        handled = false;
        try
        {
            var lifecycle = _services?.SessionLifecycle;
            if (lifecycle is null)
                return IntPtr.Zero;

            if (message == WmDisplayChange)
            {
                _services?.TopologyChanges?.NotifyDisplayChange();
            }
            else if (message == WmQueryEndSession)
            {
                // The expected snapshot is the active layout's snapshot, then the latest healthy
                // snapshot, then the latest snapshot; it may end up null.
                var expected = _services!.Layouts.GetActiveAsync().ConfigureAwait(false).GetAwaiter().GetResult()?.SnapshotId
                    ?? _services.Snapshots.GetLatestHealthyAsync().ConfigureAwait(false).GetAwaiter().GetResult()?.Id
                    ?? _services.Snapshots.GetLatestAsync().ConfigureAwait(false).GetAwaiter().GetResult()?.Id;
                // For example, lParam 0x80000000 gives "Logoff" and lParam 0 gives "Shutdown".
                var reason = (lParam.ToInt64() & EndSessionLogoff) != 0 ? "Logoff" : "Shutdown";
                lifecycle.RequestEndAsync(reason, expected).GetAwaiter().GetResult();
            }
            else if (message == WmEndSession)
            {
                // A nonzero wParam in WM_ENDSESSION means the session really is ending, and zero
                // means the end was cancelled.
                if (wParam != IntPtr.Zero)
                    lifecycle.ConfirmEndAsync().GetAwaiter().GetResult();
                else
                    lifecycle.CancelEndAsync().GetAwaiter().GetResult();
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged rather than rethrown, because the hook runs inside the
            // window's message processing.
            LogCrash("SessionMessageHook", ex);
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Only Suspend and Resume are acted on; other modes are ignored.
    /// </summary>
    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        try
        {
            if (_services is null)
                return;
            if (e.Mode == PowerModes.Suspend)
                _services.SessionLifecycle!.OnSuspend();
            else if (e.Mode == PowerModes.Resume)
            {
                _services.SessionLifecycle!.OnResume();
                // After a resume, the monitor layout is reported as changed so that topology
                // handling runs again.
                _services.TopologyChanges!.NotifyDisplayChange();
            }
        }
        catch (Exception ex)
        {
            LogCrash("OnPowerModeChanged", ex);
        }
    }

    /// <summary>
    /// ConfigureAwait(true) throughout keeps continuations on the UI thread, because this method
    /// writes to window controls.
    /// </summary>
    private async Task InitializeAfterUiAsync(StartupEventArgs e)
    {
        if (_services is null || _mainWindow is null)
            return;

        try
        {
            var settings = await AppSettings.LoadAsync().ConfigureAwait(true);
            ApplyStartupRegistration(settings);

            // Writes a settings file with the loaded values the first time, when none exists yet.
            if (!File.Exists(AppSettings.DefaultPath))
                await settings.SaveAsync().ConfigureAwait(true);

            if (_overlay is not null)
                await _overlay.ApplyAsync(settings).ConfigureAwait(true);

            // Hotkey errors are read only after the overlay and the global hotkeys have applied
            // the settings, since both fill their error state while doing so.
            _globalHotkeys?.Apply(settings);
            if (_mainWindow is not null)
            {
                var hotkeyErrors = new List<string>();
                if (!string.IsNullOrWhiteSpace(_overlay?.LastHotkeyError))
                    hotkeyErrors.Add(_overlay.LastHotkeyError!);
                var globalErrors = _globalHotkeys?.LastRegistrationErrors;
                if (globalErrors is { Count: > 0 })
                    hotkeyErrors.AddRange(globalErrors);
                // Any registration errors are joined with spaces into the status text; otherwise
                // the default shortcut help is shown.
                _mainWindow.HotkeyStatusText.Text = hotkeyErrors.Count > 0
                    ? string.Join(" ", hotkeyErrors)
                    : "Atalhos: Ctrl+Alt+C capturar · P prévia · R restaurar · W janela · O overlay";
            }

            // Order: activate the confirmed session, wait for the display topology to settle
            // (failures ignored), restore this app's own window, then handle the command line or
            // monitoring.
            await ActivateConfirmedSessionAsync().ConfigureAwait(true);
            try
            {
                await _services.TopologyChanges!.StabilizeAsync().ConfigureAwait(true);
            }
            catch
            {
            }
            await RestoreOwnUiAsync().ConfigureAwait(true);

            var previewOnly = e.Args.Contains("--preview", StringComparer.OrdinalIgnoreCase);
            var restoreAuto = e.Args.Contains("--restore-auto", StringComparer.OrdinalIgnoreCase);
            var restoreSwitch = e.Args.Contains("--restore", StringComparer.OrdinalIgnoreCase);

            // Example: "--preview" alone gives previewOnly=true; "--restore" with AutoRestore off
            // gives previewOnly=false and forceAuto=false, so the preview flow runs;
            // "--restore-auto" always forces the automatic restore.
            if (previewOnly || restoreAuto || restoreSwitch)
            {
                await StartupRestoreCliAsync(
                    previewOnly && !restoreSwitch && !restoreAuto,
                    restoreAuto || (restoreSwitch && settings.AutoRestore),
                    settings.MonitoringEnabled).ConfigureAwait(true);
            }
            else if (settings.MonitoringEnabled)
            {
                // On the command-line path monitoring is started later, in
                // StartupRestoreCliAsync's finally block, once the restore has finished.
                _services.Monitoring.Start();
            }

            await _mainWindow.ApplyAutoApplyStateAsync(settings.AutoApplyPending, startupReconciliation: true)
                .ConfigureAwait(true);

            try
            {
                await _mainWindow.RefreshFromAppAsync().ConfigureAwait(true);
            }
            catch
            {
                // UI refresh failure must not crash the whole app.
            }
        }
        catch (Exception ex)
        {
            // Reaching this point leaves the window open and usable; only a warning is shown.
            LogCrash("InitializeAfterUiAsync", ex);
            MessageBox.Show(
                $"Erro após abrir a interface:\n\n{ex.Message}\n\nA janela permanece aberta. Detalhes em:\n{CrashLogPath()}",
                "WorkspaceRestore",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Acts only on the latest unconsumed confirmed boundary that has a snapshot id which still
    /// resolves to a stored snapshot.
    /// </summary>
    private async Task ActivateConfirmedSessionAsync()
    {
        if (_services is null)
            return;
        var boundary = await _services.SessionBoundaries!
            .GetLatestUnconsumedConfirmedAsync()
            .ConfigureAwait(true);
        Guid snapshotId;
        if (boundary?.SnapshotId is { } confirmedSnapshotId)
            snapshotId = confirmedSnapshotId;
        else
            return;
        var snapshot = await _services.Snapshots.GetByIdAsync(snapshotId).ConfigureAwait(true);
        if (snapshot is null)
            return;

        await _services.LayoutEnforcer!.ActivateFromConfirmedSessionAsync(snapshot).ConfigureAwait(true);
        // The boundary is marked consumed only after activation returns; if activation throws, the
        // boundary stays unconsumed.
        await _services.SessionBoundaries!
            .MarkConsumedAsync(boundary!.Id, DateTimeOffset.UtcNow)
            .ConfigureAwait(true);
    }

    /// <summary>
    /// Repositions the app's own main window through the restore service; any failure is only
    /// logged.
    /// </summary>
    private async Task RestoreOwnUiAsync()
    {
        if (_services is null || _mainWindow is null)
            return;
        try
        {
            var handle = new System.Windows.Interop.WindowInteropHelper(_mainWindow).EnsureHandle();
            await _services.Restore.RestoreOwnWindowAsync(handle).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            LogCrash("RestoreOwnUiAsync", ex);
        }
    }

    /// <summary>
    /// Packaged processes are always unregistered; otherwise registration follows StartWithWindows
    /// and adds --tray-only. Failures show a warning instead of stopping startup.
    /// </summary>
    private static void ApplyStartupRegistration(AppSettings settings)
    {
        try
        {
            if (StartupRegistration.IsPackagedProcess())
            {
                StartupRegistration.Unregister();
                return;
            }

            var exePath = ResolveAppExecutablePath();
            if (string.IsNullOrWhiteSpace(exePath))
                return;

            if (settings.StartWithWindows)
                StartupRegistration.EnsureRegistered(exePath, "--tray-only");
            else
                StartupRegistration.Unregister();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Não foi possível configurar o início com o Windows: {ex.Message}",
                "WorkspaceRestore",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Prefers the process path if the file exists, then the known executable names in the base
    /// directory, and finally returns the process path as it is (possibly null or missing), which
    /// the caller skips when blank.
    /// </summary>
    internal static string? ResolveAppExecutablePath()
    {
        var processPath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(processPath) && File.Exists(processPath))
            return processPath;

        foreach (var candidate in new[] { "WorkspaceRestore.exe", "ProjectDesk.Restore.exe" })
        {
            var candidatePath = Path.Combine(AppContext.BaseDirectory, candidate);
            if (File.Exists(candidatePath))
                return candidatePath;
        }

        return processPath;
    }

    /// <summary>
    /// Shows the window even when the app started hidden, after a short delay.
    /// </summary>
    private async Task StartupRestoreCliAsync(bool previewOnly, bool forceAuto, bool startMonitoring)
    {
        if (_services is null || _mainWindow is null)
            return;
        try
        {
            try
            {
                // Give Windows time to create file-explorer / Word / Chrome / Cursor windows.
                await Task.Delay(800).ConfigureAwait(true);
                _mainWindow.Show();

                // The 120-second timeout token goes only to the automatic restore; the preview
                // flow is not given it.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(120));
                if (forceAuto && !previewOnly)
                {
                    _mainWindow.StatusLine.Text = "Restaurando sessão…";
                    var result = await _services.Restore.RestoreLatestAsync(RestoreMode.Automatic, cts.Token).ConfigureAwait(true);
                    _mainWindow.ShowRestoreResult(result);
                    _mainWindow.SelectRestoreTab();
                    _mainWindow.RefreshPending();
                }
                else
                {
                    await _mainWindow.RunRestoreWithPreviewAsync(previewOnly).ConfigureAwait(true);
                }
            }
            catch (OperationCanceledException)
            {
                MessageBox.Show(
                    "A restauração demorou demais e foi interrompida para não travar o app.\n\n" +
                    "Abra os programas normalmente — a guia Pendências posiciona as janelas quando aparecerem.\n" +
                    "Você também pode abrir “Pré-visualizar / Restaurar” novamente.",
                    "WorkspaceRestore",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                LogCrash("StartupRestore", ex);
                MessageBox.Show(
                    $"Falha na restauração: {ex.Message}",
                    "WorkspaceRestore",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        finally
        {
            // Monitoring starts whatever the outcome of the restore, including a timeout or
            // failure.
            if (startMonitoring)
                _services.Monitoring.Start();
            try
            {
                if (_mainWindow is not null)
                    await _mainWindow.RefreshFromAppAsync().ConfigureAwait(true);
            }
            catch
            {
                // ignore UI refresh errors on startup restore
            }
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // Handlers are removed first, so no session or power events are handled while services
            // are being torn down.
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            _sessionMessageSource?.RemoveHook(SessionMessageHook);
            _sessionMessageSource = null;
        }
        catch
        {
            // ignore unhook failures on exit
        }
        try
        {
            // WPF answers WM_QUERYENDSESSION too and its posted Shutdown runs before WM_ENDSESSION
            // reaches the hook, so an end still requested at exit is confirmed here.
            if (_services?.SessionLifecycle is { State: SessionLifecycleState.EndingRequested } lifecycle)
                lifecycle.ConfirmEndAsync().GetAwaiter().GetResult();
            // Waited for here, since an awaiting OnExit would return before the disposals below.
            if (_services is not null)
                _services.Monitoring.StopSessionAsync().GetAwaiter().GetResult();
        }
        catch
        {
            // ignore session and monitoring shutdown failures on exit
        }
        // The services are disposed last, because the hotkeys, overlay and tray were built on top
        // of them.
        _globalHotkeys?.Dispose();
        _overlay?.Dispose();
        _tray?.Dispose();
        _services?.Dispose();
        base.OnExit(e);
    }

    private static string CrashLogPath()
    {
        // The crash log lives under the user's local application data folder, in
        // ProjectDeskRestore\crash.log.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ProjectDeskRestore",
            "crash.log");
    }

    /// <summary>
    /// Creates the folder if needed and appends a round-trip ("O") timestamp, the source tag and
    /// the full exception text, followed by a blank line.
    /// </summary>
    private static void LogCrash(string source, Exception ex)
    {
        try
        {
            var path = CrashLogPath();
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            File.AppendAllText(path, $"[{DateTimeOffset.Now:O}] {source}: {ex}\n\n");
        }
        catch
        {
            // Never throw from crash logging
        }
    }
}
