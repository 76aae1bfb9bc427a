/*
 * Shows the current virtual desktop's name in a small always-on-top window and lets the user
 * reposition it. A 400 ms timer polls the desktop service, rewrites the label when the desktop
 * changes and reasserts topmost z-order, while the same service keeps the window pinned. Normally
 * the window lets mouse input pass through via WS_EX_TRANSPARENT. BeginEdit lifts that so the
 * label can be dragged, and EndEdit restores it. Positions are kept in DIPs in _trackedLeft and
 * _trackedTop, which successful Win32 reads and moves update and which ApplyAppearance and
 * CapturePosition fall back on. Conversions between DIPs and device pixels go through the window's
 * composition target.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ProjectDesk.Application.Hotkeys;
using ProjectDesk.Application.Settings;
using ProjectDesk.Infrastructure.VirtualDesktop.Abstractions;
using ProjectDesk.Win32;

namespace ProjectDesk.App.Overlay;

public partial class DesktopOverlayWindow : Window
{
    public const string WindowTitle = "WorkspaceRestore Overlay";

    private readonly IVirtualDesktopService _desktops;
    private readonly DispatcherTimer _pollTimer;
    private bool _editing;
    private bool _pinned;
    /// <summary>
    /// Desktop id the label was last filled for; it stays null when the service reports no current
    /// desktop.
    /// </summary>
    private Guid? _lastDesktopId;
    /// <summary>
    /// Last known window position in DIPs, set by successful Win32 reads and by MoveToDip and used
    /// when a fresh read is not possible.
    /// </summary>
    private double? _trackedLeft;
    private double? _trackedTop;
    private bool _dragging;
    /// <summary>
    /// Drag start state, with the cursor in screen pixels and the window origin in DIPs; each move
    /// is computed from these rather than incrementally.
    /// </summary>
    private int _dragStartCursorX;
    private int _dragStartCursorY;
    private double _dragStartLeftDip;
    private double _dragStartTopDip;

    public DesktopOverlayWindow(IVirtualDesktopService desktops)
    {
        _desktops = desktops;
        InitializeComponent();
        Title = WindowTitle;

        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        // Each tick refreshes the label if needed and then reasserts topmost z-order.
        _pollTimer.Tick += async (_, _) =>
        {
            await RefreshDesktopNameAsync();
            EnsureTopmost();
        };

        SourceInitialized += OnSourceInitialized;
        // Pinning and naming run first, then the real window rect seeds the tracked position, and
        // polling starts only once the handle and layout exist.
        Loaded += async (_, _) =>
        {
            await EnsurePinnedAsync();
            await RefreshDesktopNameAsync();
            TryReadPositionFromWin32(out _, out _);
            EnsureTopmost();
            _pollTimer.Start();
        };
        // Stopping the timer keeps ticks from touching a closed window.
        Closed += (_, _) => _pollTimer.Stop();

        LabelBox.MouseLeftButtonDown += OnLabelMouseDown;
        LabelBox.MouseMove += OnLabelMouseMove;
        LabelBox.MouseLeftButtonUp += OnLabelMouseUp;
        // Losing capture by any route ends the drag, so later moves are ignored by the move
        // handler.
        LabelBox.LostMouseCapture += (_, _) => _dragging = false;
    }

    public bool IsEditing => _editing;

    public void ApplyAppearance(AppSettings settings, bool moveToSavedPosition = true)
    {
        // The font size is clamped, so 100 becomes 72 and 6 becomes 10; unparsable colors fall
        // back to white text on a transparent box.
        DesktopLabel.FontSize = Math.Clamp(settings.OverlayFontSize, 10, 72);
        DesktopLabel.Foreground = ParseBrush(settings.OverlayForeground, Brushes.White);
        LabelBox.Background = ParseBrush(settings.OverlayBackground, Brushes.Transparent);

        if (!moveToSavedPosition)
        {
            return;
        }

        // Position precedence is the saved settings, then the last tracked position, then the
        // default top-right placement.
        if (settings.OverlayLeft is { } left &&
            settings.OverlayTop is { } top &&
            double.IsFinite(left) &&
            double.IsFinite(top))
        {
            MoveToDip(left, top);
            return;
        }

        if (_trackedLeft is { } tLeft && _trackedTop is { } tTop &&
            double.IsFinite(tLeft) && double.IsFinite(tTop))
        {
            MoveToDip(tLeft, tTop);
            return;
        }

        PlaceDefault();
    }

    public void SetVisible(bool visible)
    {
        if (visible)
        {
            Show();
            // Pinning needs a handle, so it runs after Show; the task is not awaited, and a
            // failure only leaves _pinned false.
            _ = EnsurePinnedAsync();
            // Click-through stays off while editing, so a shown edit session still receives mouse
            // input.
            ApplyClickThrough(!_editing);
            EnsureTopmost();
        }
        else
        {
            Hide();
        }
    }

    public void BeginEdit()
    {
        _editing = true;
        LabelBox.BorderThickness = new Thickness(1.5);
        LabelBox.BorderBrush = new SolidColorBrush(Color.FromRgb(0x16, 0x77, 0xFF));
        LabelBox.Cursor = Cursors.SizeAll;
        // Without WS_EX_TRANSPARENT the label receives the clicks that the drag handlers need.
        ApplyClickThrough(false);
        Show();
        Activate();
    }

    public void EndEdit()
    {
        _editing = false;
        _dragging = false;
        if (LabelBox.IsMouseCaptured)
        {
            LabelBox.ReleaseMouseCapture();
        }

        LabelBox.BorderThickness = new Thickness(0);
        LabelBox.BorderBrush = null;
        LabelBox.Cursor = Cursors.Arrow;
        ApplyClickThrough(true);
    }

    public void CapturePosition(AppSettings settings)
    {
        // Prefers the real Win32 rect, then the tracked DIPs, then WPF Left and Top; if none is
        // finite, the settings are left untouched.
        if (!TryReadPositionFromWin32(out var left, out var top))
        {
            if (_trackedLeft is { } tLeft && _trackedTop is { } tTop &&
                double.IsFinite(tLeft) && double.IsFinite(tTop))
            {
                left = tLeft;
                top = tTop;
            }
            else if (double.IsFinite(Left) && double.IsFinite(Top))
            {
                left = Left;
                top = Top;
            }
            else
            {
                return;
            }
        }

        // The chosen position goes into settings and is mirrored into the tracked fields and Left
        // and Top, so all three agree.
        settings.OverlayLeft = left;
        settings.OverlayTop = top;
        _trackedLeft = left;
        _trackedTop = top;
        Left = left;
        Top = top;
    }

    private void OnLabelMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!_editing)
        {
            return;
        }

        // Screen-pixel cursor coordinates from Win32 are used because they stay stable while the
        // window moves under the cursor.
        if (!NativeMethods.GetCursorPos(out var cursor))
        {
            return;
        }

        if (!TryReadPositionFromWin32(out var startLeft, out var startTop))
        {
            // Falls back to WPF coordinates, using 0 for non-finite values, so a drag can still
            // start.
            startLeft = double.IsFinite(Left) ? Left : 0;
            startTop = double.IsFinite(Top) ? Top : 0;
        }

        _dragging = true;
        _dragStartCursorX = cursor.X;
        _dragStartCursorY = cursor.Y;
        _dragStartLeftDip = startLeft;
        _dragStartTopDip = startTop;
        // Capturing the mouse keeps move events arriving even when the cursor leaves the label.
        LabelBox.CaptureMouse();
        e.Handled = true;
    }

    private void OnLabelMouseMove(object sender, MouseEventArgs e)
    {
        if (!_editing || !_dragging || !LabelBox.IsMouseCaptured)
        {
            return;
        }

        if (!NativeMethods.GetCursorPos(out var cursor))
        {
            return;
        }

        // Example: at 150% scaling, a 30-pixel cursor move becomes 20 DIPs, which is added to the
        // starting DIP position.
        var deltaPxX = cursor.X - _dragStartCursorX;
        var deltaPxY = cursor.Y - _dragStartCursorY;
        var (dx, dy) = PixelsToDipDelta(deltaPxX, deltaPxY);
        MoveToDip(_dragStartLeftDip + dx, _dragStartTopDip + dy);
        e.Handled = true;
    }

    private void OnLabelMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging)
        {
            return;
        }

        _dragging = false;
        if (LabelBox.IsMouseCaptured)
        {
            LabelBox.ReleaseMouseCapture();
        }

        // Reads back the final rect so the tracked position reflects where Windows actually placed
        // the window.
        TryReadPositionFromWin32(out _, out _);
        e.Handled = true;
    }

    private bool TryReadPositionFromWin32(out double leftDip, out double topDip)
    {
        leftDip = 0;
        topDip = 0;

        try
        {
            var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero)
            {
                // EnsureHandle creates the handle if it does not exist yet, so reads also work
                // before the window is shown.
                handle = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
            }

            if (handle == IntPtr.Zero ||
                !NativeMethods.GetWindowRect(handle, out var rect))
            {
                return false;
            }

            // GetWindowRect reports device pixels, and the inverse device transform converts them
            // to DIPs; without a composition target, the pixels are used as they are.
            var compositionTarget = PresentationSource.FromVisual(this)?.CompositionTarget;
            if (compositionTarget is not null)
            {
                var topLeftDip = compositionTarget.TransformFromDevice.Transform(
                    new Point(rect.Left, rect.Top));
                leftDip = topLeftDip.X;
                topDip = topLeftDip.Y;
            }
            else
            {
                leftDip = rect.Left;
                topDip = rect.Top;
            }

            if (!double.IsFinite(leftDip) || !double.IsFinite(topDip))
            {
                return false;
            }

            // Only a successful, finite read updates the tracked position.
            _trackedLeft = leftDip;
            _trackedTop = topDip;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void MoveToDip(double leftDip, double topDip)
    {
        if (!double.IsFinite(leftDip) || !double.IsFinite(topDip))
        {
            return;
        }

        // The tracked fields are set before any Win32 work, so they hold the requested position
        // even if the native move fails.
        _trackedLeft = leftDip;
        _trackedTop = topDip;
        Left = leftDip;
        Top = topDip;

        try
        {
            var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero)
            {
                return;
            }

            var (pxX, pxY) = DipToPixels(leftDip, topDip);
            // Also placing the window through SetWindowPos puts it at exact pixels in the topmost
            // band without activating it.
            NativeMethods.SetWindowPos(
                handle,
                NativeMethods.HWND_TOPMOST,
                pxX,
                pxY,
                0,
                0,
                NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_SHOWWINDOW);
        }
        catch
        {
            // Ignora — WPF já atualizou Left/Top em DIPs.
        }
    }

    private (double Dx, double Dy) PixelsToDipDelta(int dxPx, int dyPx)
    {
        var compositionTarget = PresentationSource.FromVisual(this)?.CompositionTarget;
        if (compositionTarget is not null)
        {
            // Transforming a Vector applies only the scale and no offset, which is what a delta
            // needs.
            var delta = compositionTarget.TransformFromDevice.Transform(new Vector(dxPx, dyPx));
            return (delta.X, delta.Y);
        }

        return (dxPx, dyPx);
    }

    private (int X, int Y) DipToPixels(double leftDip, double topDip)
    {
        var compositionTarget = PresentationSource.FromVisual(this)?.CompositionTarget;
        if (compositionTarget is not null)
        {
            // Example: at 150% scaling, 100 DIPs becomes 150 pixels; results are rounded to whole
            // pixels.
            var point = compositionTarget.TransformToDevice.Transform(new Point(leftDip, topDip));
            return ((int)Math.Round(point.X), (int)Math.Round(point.Y));
        }

        return ((int)Math.Round(leftDip), (int)Math.Round(topDip));
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // SourceInitialized is the first point where the handle exists, so the extended styles and
        // click-through are set here.
        ApplyExtendedStyles();
        ApplyClickThrough(!_editing);
    }

    private void PlaceDefault()
    {
        var work = SystemParameters.WorkArea;
        // UpdateLayout forces a measure so that ActualWidth is real; when the width is still
        // unmeasured, 160 is used instead.
        UpdateLayout();

        var width = ActualWidth > 1 ? ActualWidth : 160;
        const double margin = 24;

        // Example: with a work area ending at 1920 and a width of 160, left becomes 1920 - 160 -
        // 24 = 1736, and top sits 16 DIPs below the work area's top.
        var left = work.Right - width - margin;
        var top = work.Top + 16;
        MoveToDip(left, top);
    }

    private async Task RefreshDesktopNameAsync()
    {
        try
        {
            var currentId = await _desktops.GetCurrentDesktopIdAsync();
            // The label is rewritten only when the desktop changed or the label still shows blank
            // text or the "—" placeholder.
            var desktopChanged = currentId != _lastDesktopId;
            if (!desktopChanged && !string.IsNullOrWhiteSpace(DesktopLabel.Text) && DesktopLabel.Text != "—")
            {
                return;
            }

            _lastDesktopId = currentId;

            // The label shows "Área" when there is no current id, no matching desktop, or a blank
            // desktop name.
            var name = "Área";
            if (currentId is { } id)
            {
                var desktops = await _desktops.GetDesktopsAsync();
                var matched = desktops.FirstOrDefault(d => d.Id == id);
                if (matched is not null && !string.IsNullOrWhiteSpace(matched.Name))
                {
                    name = matched.Name;
                }
            }

            DesktopLabel.Text = name;

            // A pin that failed earlier is retried whenever the label gets rewritten.
            if (!_pinned)
            {
                await EnsurePinnedAsync();
            }

            if (desktopChanged)
            {
                EnsureTopmost();
            }
        }
        catch
        {
            // Mantém o último nome conhecido.
        }
    }

    private void EnsureTopmost()
    {
        // A hidden overlay is skipped because SWP_SHOWWINDOW below would make it visible.
        if (!IsVisible)
        {
            return;
        }

        try
        {
            // Toggling Topmost makes WPF reapply the topmost state instead of treating the
            // assignment as no change.
            Topmost = false;
            Topmost = true;

            var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero)
            {
                return;
            }

            // NOMOVE and NOSIZE leave the geometry alone, so this only raises the window within
            // the topmost band, without activating it.
            NativeMethods.SetWindowPos(
                handle,
                NativeMethods.HWND_TOPMOST,
                0,
                0,
                0,
                0,
                NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_SHOWWINDOW);
        }
        catch
        {
            // Ignora falhas de z-order.
        }
    }

    private async Task EnsurePinnedAsync()
    {
        try
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            // Pinning is requested only when the service reports the window as unpinned; any
            // failure clears _pinned so that later refreshes retry.
            var alreadyPinned = await _desktops.IsWindowPinnedAsync(hwnd);
            if (!alreadyPinned)
            {
                await _desktops.SetWindowPinnedAsync(hwnd, pinned: true);
            }

            _pinned = true;
        }
        catch
        {
            _pinned = false;
        }
    }

    private void ApplyClickThrough(bool enabled)
    {
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero)
        {
            return;
        }

        var exStyle = NativeMethods.GetWindowLongPtr(handle, NativeMethods.GWL_EXSTYLE);
        if (enabled)
        {
            // WS_EX_TRANSPARENT lets mouse input fall through to the windows beneath.
            exStyle |= NativeMethods.WS_EX_TRANSPARENT;
        }
        else
        {
            exStyle &= ~NativeMethods.WS_EX_TRANSPARENT;
        }

        NativeMethods.SetWindowLongPtr(handle, NativeMethods.GWL_EXSTYLE, exStyle);
    }

    private void ApplyExtendedStyles()
    {
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero)
        {
            return;
        }

        var exStyle = NativeMethods.GetWindowLongPtr(handle, NativeMethods.GWL_EXSTYLE);
        // The tool-window style keeps the window out of the taskbar and Alt+Tab, NOACTIVATE keeps
        // clicks from giving it focus, and LAYERED works with WS_EX_TRANSPARENT for click-through.
        exStyle |= NativeMethods.WS_EX_TOOLWINDOW | NativeMethods.WS_EX_LAYERED | NativeMethods.WS_EX_NOACTIVATE;
        NativeMethods.SetWindowLongPtr(handle, NativeMethods.GWL_EXSTYLE, exStyle);
    }

    private static Brush ParseBrush(string? hex, Brush fallback)
    {
        if (string.IsNullOrWhiteSpace(hex))
        {
            return fallback;
        }

        try
        {
            // ColorConverter accepts hex and named colors; anything it rejects yields the fallback
            // brush.
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex.Trim())!);
        }
        catch
        {
            return fallback;
        }
    }
}

/// <summary>
/// Thin adapter over HotkeySyntax.TryParse that returns the raw modifiers and virtual key, with
/// both outputs set to 0 on failure.
/// </summary>
internal static class HotkeyParser
{
    /// <summary>MOD_NOREPEAT: a held shortcut sends one WM_HOTKEY instead of repeats.</summary>
    public const uint NoRepeat = NativeMethods.MOD_NOREPEAT;

    public static bool TryParse(string? text, out uint modifiers, out uint virtualKey)
    {
        modifiers = 0;
        virtualKey = 0;

        if (!HotkeySyntax.TryParse(text, out var spec, out _) || spec is null)
        {
            return false;
        }

        // NoRepeat is not added here, so the modifiers are exactly the parsed ones.
        modifiers = spec.Value.Modifiers;
        virtualKey = spec.Value.VirtualKey;
        return true;
    }
}
