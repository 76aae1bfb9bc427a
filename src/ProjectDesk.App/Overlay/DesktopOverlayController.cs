/*
 * Manages the desktop overlay window and one global hotkey that shows or hides it. ApplyAsync
 * creates the window or tears it down from the settings; BeginEdit, CommitEditAsync and CancelEdit
 * drive edit mode, and UpdateLiveAppearance gives a live preview. The hotkey is registered against
 * the window's handle, and a message hook on that handle catches it. The window, the hook source
 * and the registered hotkey text are shared state that must be kept in step.
 */
using System.Windows.Interop;
using ProjectDesk.Application.Settings;
using ProjectDesk.Infrastructure.VirtualDesktop.Abstractions;
using ProjectDesk.Win32;

namespace ProjectDesk.App.Overlay;

public sealed class DesktopOverlayController : IDisposable
{
    /// <summary>
    /// The same id is used to register and unregister the hotkey and to match incoming WM_HOTKEY
    /// messages.
    /// </summary>
    private const int HotkeyId = 0x5720;

    private readonly IVirtualDesktopService _desktops;
    private DesktopOverlayWindow? _window;
    private HwndSource? _hotkeySource;
    /// <summary>
    /// Holds the text of the hotkey that was registered successfully, or null when none is
    /// registered; lets RegisterHotkey skip a call that would change nothing.
    /// </summary>
    private string? _registeredHotkey;
    private bool _disposed;

    public DesktopOverlayController(IVirtualDesktopService desktops)
    {
        _desktops = desktops;
    }

    public bool IsEditing => _window?.IsEditing ?? false;
    public string? LastHotkeyError { get; private set; }

    public async Task ApplyAsync(AppSettings settings)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (!settings.OverlayEnabled)
        {
            // Runs while the window still exists, because unregistering needs its handle; the
            // source is cleared so a later enable hooks the new window.
            UnregisterHotkey();
            if (_window is not null)
            {
                _hotkeySource?.RemoveHook(WndProc);
                _hotkeySource = null;
                _window.Close();
                _window = null;
            }
            return;
        }

        // Only the enabled path creates the window; the method awaits nothing real and finishes
        // synchronously.
        EnsureWindow();
        _window!.ApplyAppearance(settings, moveToSavedPosition: true);
        _window.SetVisible(settings.OverlayVisible);
        RegisterHotkey(settings.OverlayHotkey);
        await Task.CompletedTask;
    }

    public void BeginEdit(AppSettings settings)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        EnsureWindow();
        _window!.ApplyAppearance(settings, moveToSavedPosition: true);
        _window.BeginEdit();
    }

    /// <summary>
    /// Takes the dragged position, forces the overlay enabled and visible, saves it, then reloads
    /// from disk to prove the coordinates were stored. If either check throws, the window stays in
    /// edit mode.
    /// </summary>
    public async Task CommitEditAsync(AppSettings settings)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_window is null) return;

        _window.CapturePosition(settings);
        if (settings.OverlayLeft is null || settings.OverlayTop is null)
        {
            throw new InvalidOperationException(
                "Nao foi possivel ler a posicao do overlay. Tente arrastar de novo e salvar.");
        }
        settings.OverlayEnabled = true;
        settings.OverlayVisible = true;
        await settings.SaveAsync();

        var verified = await AppSettings.LoadAsync();
        if (verified.OverlayLeft is null || verified.OverlayTop is null)
        {
            throw new InvalidOperationException(
                "A posicao foi capturada, mas nao ficou salva em settings.json.");
        }
        // The reloaded values are copied back so the in-memory settings match what was really
        // stored.
        settings.OverlayLeft = verified.OverlayLeft;
        settings.OverlayTop = verified.OverlayTop;

        _window.EndEdit();
        _window.ApplyAppearance(settings, moveToSavedPosition: true);
        _window.SetVisible(true);
        RegisterHotkey(settings.OverlayHotkey);
    }

    public void CancelEdit(AppSettings settings)
    {
        if (_window is null) return;
        _window.EndEdit();
        _window.ApplyAppearance(settings, moveToSavedPosition: true);
        _window.SetVisible(settings.OverlayEnabled && settings.OverlayVisible);
    }

    public void UpdateLiveAppearance(double fontSize, string foreground, string background)
    {
        if (_window is null) return;

        // This throwaway settings object carries only the three appearance values and is never
        // saved.
        var preview = new AppSettings
        {
            OverlayFontSize = fontSize,
            OverlayForeground = foreground,
            OverlayBackground = background
        };
        // Passing false keeps the window where it is instead of moving it to a saved position.
        _window.ApplyAppearance(preview, moveToSavedPosition: false);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set first, so repeat calls return at once; the guarded public methods then throw
        // ObjectDisposedException.
        _disposed = true;

        UnregisterHotkey();
        if (_window is not null)
        {
            _window.Close();
            _window = null;
        }
    }

    private void EnsureWindow()
    {
        if (_window is not null) return;
        _window = new DesktopOverlayWindow(_desktops);
        _window.Show();
        // Called after Show, so EnsureHandle below finds or creates the native handle the hook
        // needs.
        EnsureHotkeySource();
    }

    private void EnsureHotkeySource()
    {
        if (_hotkeySource is not null || _window is null) return;
        var handle = new WindowInteropHelper(_window).EnsureHandle();
        _hotkeySource = HwndSource.FromHwnd(handle);
        _hotkeySource?.AddHook(WndProc);
    }

    private void RegisterHotkey(string hotkeyText)
    {
        EnsureHotkeySource();
        if (_window is null) return;

        var handle = new WindowInteropHelper(_window).Handle;
        // With no native handle yet, nothing can be registered.
        if (handle == 0) return;

        // Matching ignores case: if "Ctrl+Alt+O" is registered, a request for "ctrl+alt+o" returns
        // here and also leaves LastHotkeyError unchanged.
        if (string.Equals(_registeredHotkey, hotkeyText, StringComparison.OrdinalIgnoreCase)) return;
        UnregisterHotkey();
        LastHotkeyError = null;
        // A blank hotkey means no hotkey and no error.
        if (string.IsNullOrWhiteSpace(hotkeyText)) return;

        if (!HotkeyParser.TryParse(hotkeyText, out var modifiers, out var vk))
        {
            LastHotkeyError = $"Atalho do overlay inválido: {hotkeyText}";
            return;
        }

        modifiers |= HotkeyParser.NoRepeat;
        var ok = NativeMethods.RegisterHotKey(handle, HotkeyId, modifiers, vk);
        if (ok)
        {
            // Only a success is recorded, so after a failure _registeredHotkey stays null and the
            // next call tries again.
            _registeredHotkey = hotkeyText;
        }
        else
        {
            LastHotkeyError =
                $"Atalho do overlay ({hotkeyText}) não pôde ser registrado — provavelmente já está em uso por outro aplicativo.";
        }
    }

    private void UnregisterHotkey()
    {
        if (_window is null || _registeredHotkey is null)
        {
            // Without a window there is no handle to unregister with, so only the tracked text is
            // cleared.
            _registeredHotkey = null;
            return;
        }
        var handle = new WindowInteropHelper(_window).Handle;
        if (handle != 0) NativeMethods.UnregisterHotKey(handle, HotkeyId);
        _registeredHotkey = null;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == NativeMethods.WM_HOTKEY && wParam == HotkeyId)
        {
            handled = true;
            // The toggle runs without being awaited, and it catches its own exceptions.
            _ = ToggleVisibleFromHotkeyAsync();
        }
        return IntPtr.Zero;
    }

    private async Task ToggleVisibleFromHotkeyAsync()
    {
        // The hotkey does nothing while the overlay is being edited.
        if (_window?.IsEditing == true) return;
        try
        {
            // Visibility is read from disk and written back, so the toggle survives restarts and
            // stays consistent with saved settings; the window toggles before the write, so a
            // failed save does not block it.
            var settings = await AppSettings.LoadAsync();
            // When the saved settings disable the overlay, the hotkey is ignored.
            if (!settings.OverlayEnabled) return;
            settings.OverlayVisible = !settings.OverlayVisible;
            _window?.SetVisible(settings.OverlayVisible);
            await settings.SaveAsync();
        }
        catch
        {
            // não bloqueia toggle do overlay por erro de IO em settings
        }
    }
}
