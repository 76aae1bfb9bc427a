using System.Drawing;
using System.Windows.Forms;
using ProjectDesk.Application.Composition;

namespace ProjectDesk.App.Tray;

/// <summary>
/// The notification-area icon. Closing the main window only hides it, so this menu is how the
/// window comes back and how the program exits.
/// </summary>
public sealed class TrayIconService : IDisposable
{
    private readonly NotifyIcon _icon;

    public TrayIconService(AppServices services, MainWindow window)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Mostrar / ocultar janela", null, (_, _) => window.ToggleMainWindowVisibility());
        menu.Items.Add(UiStrings.ActionCapture, null, (_, _) => _ = window.CaptureFromHotkeyAsync());
        menu.Items.Add("Pendências", null, (_, _) => ShowTab(window, window.SelectPendingTab));
        menu.Items.Add("Configurações", null, (_, _) => ShowTab(window, window.SelectSettingsTab));
        menu.Items.Add(new ToolStripSeparator());
        // Application shutdown runs App.OnExit, which stops monitoring and disposes this icon.
        menu.Items.Add("Sair", null, (_, _) => System.Windows.Application.Current.Shutdown());

        _icon = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = UiStrings.AppName,
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => window.ToggleMainWindowVisibility();
    }

    public void AnnouncePresence(string message) =>
        _icon.ShowBalloonTip(4000, UiStrings.AppName, message, ToolTipIcon.Info);

    public void Dispose()
    {
        // Hiding first removes the icon at once instead of leaving it until the mouse passes over.
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }

    private static void ShowTab(MainWindow window, Action selectTab)
    {
        window.Show();
        window.WindowState = System.Windows.WindowState.Normal;
        window.Activate();
        selectTab();
    }
}
