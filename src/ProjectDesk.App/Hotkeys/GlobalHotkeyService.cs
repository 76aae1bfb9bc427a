/*
 * Registers system-wide keyboard shortcuts for four app actions on the owner window's Win32 handle
 * and raises HotkeyPressed when one fires. Apply builds the shortcut set from settings and
 * validates it as a whole. It then compares the set against _registered, so unchanged shortcuts
 * stay registered and only changed ones are re-registered. Failures are collected into
 * LastRegistrationErrors instead of thrown. Each action's Win32 id is BaseHotkeyId plus the enum
 * value, and WndProc reverses that mapping. Dispose unregisters everything and detaches the
 * message hook, after which Apply throws.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using ProjectDesk.Application.Hotkeys;
using ProjectDesk.Application.Settings;
using ProjectDesk.Win32;

namespace ProjectDesk.App.Hotkeys;

public enum GlobalHotkeyAction
{
    /// <summary>
    /// The numeric values matter: they are added to BaseHotkeyId to form registration ids, and
    /// WndProc only accepts the range Capture through ToggleMain.
    /// </summary>
    Capture = 1,
    Preview = 2,
    Restore = 3,
    ToggleMain = 4,
}

public sealed class GlobalHotkeyService : IDisposable
{
    private const int BaseHotkeyId = 0x5770;

    private readonly Window _owner;
    /// <summary>
    /// Maps each action to the normalized shortcut text currently registered with Windows; an entry
    /// exists only after RegisterHotKey succeeded.
    /// </summary>
    private readonly Dictionary<GlobalHotkeyAction, string> _registered = [];

    private HwndSource? _source;
    private bool _disposed;

    public GlobalHotkeyService(Window owner) =>
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));

    public event Action<GlobalHotkeyAction>? HotkeyPressed;

    /// <summary>
    /// Replaced, not appended to, on each Apply; empty means every desired shortcut is either
    /// registered or blank.
    /// </summary>
    public IReadOnlyList<string> LastRegistrationErrors { get; private set; } = [];

    public void Apply(AppSettings settings)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The handle must exist before RegisterHotKey is called, so this runs even if the owner
        // window has never been shown.
        EnsureSource();

        // The overlay shortcut takes part in validation alongside the others, but this service
        // registers nothing for it.
        var namedHotkeys = new Dictionary<string, string>
        {
            ["Capturar"] = settings.CaptureHotkey,
            ["Prévia"] = settings.PreviewHotkey,
            ["Restaurar"] = settings.RestoreHotkey,
            ["Janela principal"] = settings.ToggleMainHotkey,
            ["Overlay"] = settings.OverlayHotkey,
        };

        if (!HotkeySyntax.TryValidateSet(namedHotkeys, out var normalized, out var validationError))
        {
            // An invalid set drops all current registrations instead of leaving a partial old set
            // active.
            LastRegistrationErrors = [validationError ?? "Atalhos inválidos."];
            UnregisterAll();
            return;
        }

        var desired = new Dictionary<GlobalHotkeyAction, string>
        {
            [GlobalHotkeyAction.Capture] = normalized!["Capturar"],
            [GlobalHotkeyAction.Preview] = normalized["Prévia"],
            [GlobalHotkeyAction.Restore] = normalized["Restaurar"],
            [GlobalHotkeyAction.ToggleMain] = normalized["Janela principal"],
        };

        var errors = new List<string>();
        foreach (var action in desired.Keys.ToArray())
        {
            var text = desired[action];
            // Identical text keeps the existing registration, so re-applying unchanged settings
            // makes no Win32 calls for that action.
            if (string.Equals(_registered.GetValueOrDefault(action), text, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The old registration is released first; if parsing or registration then fails, the
            // action is left with no shortcut at all.
            Unregister(action);
            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            if (!HotkeySyntax.TryParseRequired(text, out var spec, out var parseError))
            {
                errors.Add($"{action}: {parseError}");
                continue;
            }

            var hwnd = _source!.Handle;
            // Example: Preview gives 0x5770 + 2, which WndProc maps back to Preview.
            var id = BaseHotkeyId + (int)action;
            var modifiers = spec.Modifiers | NativeMethods.MOD_NOREPEAT;
            if (!NativeMethods.RegisterHotKey(hwnd, id, modifiers, spec.VirtualKey))
            {
                errors.Add($"{DescribeAction(action)} ({spec.NormalizedText}) não pôde ser registrado — provavelmente já está em uso por outro aplicativo.");
                continue;
            }

            // Recorded only on success, so a failed action is attempted again on the next Apply
            // even when its text has not changed.
            _registered[action] = spec.NormalizedText;
        }

        // Sweeps out any remaining registration whose action has no non-blank desired text.
        foreach (var action in _registered.Keys.ToArray())
        {
            if (!desired.TryGetValue(action, out var needed) || string.IsNullOrWhiteSpace(needed))
            {
                Unregister(action);
            }
        }

        LastRegistrationErrors = errors;
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg != NativeMethods.WM_HOTKEY)
        {
            return 0;
        }

        // For WM_HOTKEY, wParam carries the id passed to RegisterHotKey; subtracting the base
        // recovers the enum value.
        var actionValue = wParam.ToInt32() - BaseHotkeyId;
        if (actionValue >= (int)GlobalHotkeyAction.Capture && actionValue <= (int)GlobalHotkeyAction.ToggleMain)
        {
            // Only ids in this service's range are marked handled; other hotkey ids are left for
            // other hooks on the same window.
            handled = true;
            HotkeyPressed?.Invoke((GlobalHotkeyAction)actionValue);
        }

        return 0;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        UnregisterAll();

        // The source is the owner window's own, so only the hook is removed; disposing it would
        // destroy the window's handle.
        if (_source is not null)
        {
            _source.RemoveHook(WndProc);
            _source = null;
        }
    }

    private void EnsureSource()
    {
        if (_source is not null)
        {
            return;
        }

        // EnsureHandle creates the Win32 window without showing it, so shortcuts can be registered
        // before the window appears.
        var handle = new WindowInteropHelper(_owner).EnsureHandle();
        _source = HwndSource.FromHwnd(handle)
                  ?? throw new InvalidOperationException("Não foi possível obter HwndSource para atalhos globais.");
        _source.AddHook(WndProc);
    }

    private void UnregisterAll()
    {
        foreach (var action in _registered.Keys.ToArray())
        {
            Unregister(action);
        }
    }

    private void Unregister(GlobalHotkeyAction action)
    {
        // An action with no record is a no-op, so UnregisterAll and the loops in Apply never issue
        // calls for shortcuts that were not registered.
        if (!_registered.Remove(action))
        {
            return;
        }

        if (_source is null)
        {
            return;
        }

        // The result is discarded because the record has already been removed either way.
        _ = NativeMethods.UnregisterHotKey(_source.Handle, BaseHotkeyId + (int)action);
    }

    /// <summary>
    /// The labels match the keys of Apply's validation set, so registration errors use the same
    /// names; any other value falls back to the enum name.
    /// </summary>
    private static string DescribeAction(GlobalHotkeyAction action) => action switch
    {
        GlobalHotkeyAction.Capture => "Capturar",
        GlobalHotkeyAction.Preview => "Prévia",
        GlobalHotkeyAction.Restore => "Restaurar",
        GlobalHotkeyAction.ToggleMain => "Janela principal",
        _ => action.ToString(),
    };
}
