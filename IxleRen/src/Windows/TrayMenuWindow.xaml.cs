using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using IxleRen.Services;

namespace IxleRen.Windows;

public partial class TrayMenuWindow : Window
{
    /// <summary>
    /// Set before Close() so a Deactivated or Escape that arrives while the window is closing
    /// returns early instead of calling Close() a second time.
    /// </summary>
    private bool _closing;

    public TrayMenuWindow()
    {
        InitializeComponent();
        RefreshStatus();
        ApplyThemeVisuals();

        // This first pass runs before layout, so ActualWidth/ActualHeight are still 0 and the
        // fallback sizes are used. Loaded repeats it with the measured size.
        SourceInitialized += (_, _) => PositionNearCursor();
        Loaded += (_, _) =>
        {
            ApplyThemeVisuals();
            PositionNearCursor();
            UiAnimation.FadeSlideIn(MenuRoot, offsetY: 6, durationMs: 140);
            // Taking focus lets a click elsewhere raise Deactivated, which closes the popup.
            Activate();
        };
        Deactivated += (_, _) => SafeClose();
        // Re-trim own working set after the tray popup closes while the main window is hidden.
        Closed += (_, _) =>
        {
            // Trim only while the main window is hidden, checked again when the trim runs, since a
            // menu item may have restored it meanwhile. Background priority lets the close finish
            // first.
            if (Application.Current?.MainWindow is { IsVisible: false })
                Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    if (Application.Current?.MainWindow is { IsVisible: false }) RamCleanerService.TrimOwnProcessMemory();
                }), DispatcherPriority.Background);
        };
    }

    private void ApplyThemeVisuals()
    {
        // Adjust shadow opacity per theme — light theme gets a softer one
        MenuShadow.Opacity = ThemeApplier.IsLightTheme ? 0.16 : 0.42;
        UpdateAutostartBadge();
    }

    // ---------------------------------------------------------------- Status refresh

    private void RefreshStatus()
    {
        RamPercentText.Text = LocalizationService.TF("ОЗУ: {0}%", RamCleanerService.GetMemoryUsagePercent());

        var active = TrayService.GetActiveFeatureNames();
        ActiveFeaturesText.Text = active.Count > 0
            ? string.Join(" · ", active)
            : LocalizationService.T("Фоновый режим активен");

        UpdateAutostartBadge();
    }

    private void UpdateAutostartBadge()
    {
        bool on = TrayService.GetAutostartEnabled();
        AutostartPillText.Text = on ? LocalizationService.T("Вкл") : LocalizationService.T("Выкл");

        // Re-apply theme-aware colors.
        AutostartPill.SetResourceReference(Border.BackgroundProperty,
            on ? "App.Accent" : "App.SurfaceAlt");
        AutostartPillText.SetResourceReference(TextBlock.ForegroundProperty,
            on ? "App.AccentText" : "App.TextMuted");
    }

    // ---------------------------------------------------------------- Positioning

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetCursorPos(out Win32Point lpPoint);

    private struct Win32Point { public int X; public int Y; }

    private void PositionNearCursor()
    {
        // Use Win32 GetCursorPos for physical-pixel cursor coordinates, then convert to
        // WPF device-independent units via the window's composition matrix.
        if (!GetCursorPos(out var pt))
            return;

        double physX = pt.X, physY = pt.Y;

        var source = PresentationSource.FromVisual(this);
        double cursorX = physX;
        double cursorY = physY;
        // Without a composition target, physical pixels are used as-is. For example, at 150%
        // scaling, (1920,1080) becomes (1280,720).
        if (source?.CompositionTarget is not null)
        {
            var transform = source.CompositionTarget.TransformFromDevice;
            var pt2 = transform.Transform(new Point(physX, physY));
            cursorX = pt2.X;
            cursorY = pt2.Y;
        }

        // Right-align so the menu opens to the left of the cursor (bottom-right of screen)
        double winW = ActualWidth > 0 ? ActualWidth : Width;
        // Guessed height until the first layout gives the real one.
        double winH = ActualHeight > 0 ? ActualHeight : 300;

        // With cursor X 1280 and width 260, left is 1036, so the right edge sits 16 past the
        // cursor.
        double left = cursorX - winW + 16;   // align right edge near cursor
        double top  = cursorY - winH + 10;   // grow upward from cursor bottom edge

        var workArea = SystemParameters.WorkArea;
        // The left-edge clamp runs after the right-edge clamp, so the left edge wins when the
        // window is wider than the work area.
        if (left + winW > workArea.Right - 6) left = workArea.Right - winW - 6;
        if (left < workArea.Left + 6) left = workArea.Left + 6;
        // With no room above, flip the popup below the cursor. The bottom clamp still applies
        // afterwards.
        if (top < workArea.Top + 6) top = cursorY + 12;
        if (top + winH > workArea.Bottom - 6) top = workArea.Bottom - winH - 6;

        Left = left;
        Top = top;
    }

    // ---------------------------------------------------------------- Actions

    private void SafeClose()
    {
        if (_closing)
            return;

        _closing = true;
        try { Close(); } catch { }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            SafeClose();
    }

    private void OpenApp_Click(object sender, RoutedEventArgs e)
    {
        SafeClose();
        TrayService.RestoreMainWindow();
    }

    /// <summary>
    /// The popup is closed before the await, so the result goes to a tray balloon. The percentage
    /// is read after cleaning.
    /// </summary>
    private async void CleanRam_Click(object sender, RoutedEventArgs e)
    {
        SafeClose();
        long freedMb = await RamCleanerService.CleanAsync();
        TrayService.ShowBalloon(
            LocalizationService.T("Очистка ОЗУ завершена"),
            LocalizationService.TF("Освобождено памяти: {0} МБ (текущая загрузка: {1}%)",
                freedMb, RamCleanerService.GetMemoryUsagePercent()));
    }

    private void OpenShutdownTimer_Click(object sender, RoutedEventArgs e)
    {
        SafeClose();
        // If MainWindow is not a MainWindow, the window is restored with no page change.
        TrayService.RestoreMainWindow();

        // Navigate the main window to the shutdown-timer page.
        if (Application.Current?.MainWindow is MainWindow main)
            main.NavigateByTag("shutdown", animated: false);
    }

    /// <summary>
    /// The popup stays open. The badge re-reads the stored state rather than assuming the toggle
    /// took effect.
    /// </summary>
    private void ToggleAutostart_Click(object sender, RoutedEventArgs e)
    {
        bool current = TrayService.GetAutostartEnabled();
        TrayService.SetAutostartEnabled(!current);
        UpdateAutostartBadge();
    }

    private void ExitApp_Click(object sender, RoutedEventArgs e)
    {
        SafeClose();
        TrayService.ExitApplication();
    }
}
