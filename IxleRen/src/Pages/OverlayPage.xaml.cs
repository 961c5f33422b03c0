/*
 * Code-behind for the overlay settings page. LoadFromSettings copies
 * OverlayService.CurrentSettings into the page's toggles, combo boxes, slider and style cards.
 * After that, each user change goes through CommitSettings, which rebuilds a whole OverlaySettings
 * object from the controls and passes it to OverlayService.ApplySettings. The _init flag is raised
 * whenever code sets controls, so the change events this causes are not written back. The page
 * also follows the service's enabled state through OverlayStateChanged, and it controls the
 * service's drag mode.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxleRen.Services;

namespace IxleRen.Pages
{
    public partial class OverlayPage : Page
    {
        /// <summary>
        /// While true, CommitSettings and DragPositionToggle_Changed return at once. Controls set
        /// by code are then not saved back as user edits.
        /// </summary>
        private bool _init = false;
        /// <summary>
        /// Tracks the style chosen with the clickable cards. No selector control holds it, so
        /// CommitSettings reads it from here.
        /// </summary>
        private OverlayVisualStyle _selectedVisualStyle;

        public OverlayPage()
        {
            InitializeComponent();
            // Runs before the page is loaded, so IsLoaded is still false and CommitSettings
            // ignores any events the loading raises.
            LoadFromSettings();

            OverlayService.OverlayStateChanged += OnOverlayStateChanged;
            // Detaches from the service event when the page unloads, and turns drag mode off so
            // the overlay does not stay draggable once this page is gone.
            Unloaded += (_, _) =>
            {
                OverlayService.OverlayStateChanged -= OnOverlayStateChanged;
                if (OverlayService.IsDragMode) OverlayService.SetDragMode(false);
            };
        }

        private void OnOverlayStateChanged(object? sender, bool enabled)
        {
            // The update is queued on the page's dispatcher, so the handler can be called from any
            // thread. Raising _init around the assignment stops the toggle's change from being
            // committed back to the service.
            Dispatcher.BeginInvoke(() =>
            {
                _init = true;
                try
                {
                    OverlayEnabledToggle.IsChecked = enabled;
                }
                finally
                {
                    _init = false;
                }
            });
        }

        private void LoadFromSettings()
        {
            // The try/finally lowers _init even if a lookup or assignment throws. Otherwise every
            // later commit would be silently blocked.
            _init = true;
            try
            {
                var s = OverlayService.CurrentSettings;

                OverlayEnabledToggle.IsChecked = s.Enabled;
                AutoStartToggle.IsChecked = s.AutoStartWithTweaker;

                // Clearing first means a second call rebuilds the lists instead of adding
                // duplicate items.
                HotkeyCombo.Items.Clear();
                var hotkeys = new[]
                {
                    new ChoiceItem<string>("F9", "F9"),
                    new ChoiceItem<string>("F10", "F10"),
                    new ChoiceItem<string>("F11", "F11"),
                    new ChoiceItem<string>("F8", "F8"),
                    new ChoiceItem<string>("Alt+O", "Alt + O"),
                    new ChoiceItem<string>("Ctrl+Shift+O", "Ctrl + Shift + O"),
                    new ChoiceItem<string>("None", LocalizationService.T("Отключена"))
                };
                foreach (var h in hotkeys) HotkeyCombo.Items.Add(h);
                // The match ignores case, so a stored "alt+o" selects "Alt+O". A null or unknown
                // hotkey falls back to the first item, F9, which is the same default
                // CommitSettings uses.
                HotkeyCombo.SelectedItem = hotkeys.FirstOrDefault(x => string.Equals(x.Value, s.Hotkey, StringComparison.OrdinalIgnoreCase)) ?? hotkeys[0];

                // ⚡ ГОРЯЧИЕ МЕТРИКИ
                ShowFpsToggle.IsChecked = s.ShowFps;
                ShowFrametimeCheck.IsChecked = s.ShowFrametime;
                ShowOnePercentCheck.IsChecked = s.ShowOnePercentLow;

                // 🖥️ КОМПОНЕНТЫ
                ShowCpuToggle.IsChecked = s.ShowCpu;
                ShowCpuTempCheck.IsChecked = s.ShowCpuTemp;

                ShowGpuToggle.IsChecked = s.ShowGpu;
                ShowGpuTempCheck.IsChecked = s.ShowGpuTemp;

                ShowRamToggle.IsChecked = s.ShowRam;
                ShowProcessToggle.IsChecked = s.ShowProcessName;

                // 🔥 ПРОДВИНУТОЕ
                ShowPerCoreCpuCheck.IsChecked = s.ShowPerCoreCpu;
                ShowDetailedGpuCheck.IsChecked = s.ShowDetailedGpu;
                ShowFramerateGraphCheck.IsChecked = s.ShowFramerateGraph;

                // ⚙️ РАЗМЕЩЕНИЕ
                PositionCombo.Items.Clear();
                var positions = new[]
                {
                    new ChoiceItem<OverlayPosition>(OverlayPosition.TopLeft, LocalizationService.T("Верхний левый угол")),
                    new ChoiceItem<OverlayPosition>(OverlayPosition.TopRight, LocalizationService.T("Верхний правый угол")),
                    new ChoiceItem<OverlayPosition>(OverlayPosition.TopCenter, LocalizationService.T("Сверху по центру")),
                    new ChoiceItem<OverlayPosition>(OverlayPosition.BottomLeft, LocalizationService.T("Нижний левый угол")),
                    new ChoiceItem<OverlayPosition>(OverlayPosition.BottomRight, LocalizationService.T("Нижний правый угол")),
                    new ChoiceItem<OverlayPosition>(OverlayPosition.Custom, LocalizationService.T("Свободная (мышью)"))
                };
                foreach (var p in positions) PositionCombo.Items.Add(p);
                // An unmatched position falls back to TopLeft. The drag toggle mirrors the
                // service's live drag state, not a stored setting.
                PositionCombo.SelectedItem = positions.FirstOrDefault(x => x.Value == s.Position) ?? positions[0];
                DragPositionToggle.IsChecked = OverlayService.IsDragMode;

                LayoutCombo.Items.Clear();
                var layouts = new[]
                {
                    new ChoiceItem<OverlayLayoutMode>(OverlayLayoutMode.Horizontal, LocalizationService.T("Горизонтальная строка")),
                    new ChoiceItem<OverlayLayoutMode>(OverlayLayoutMode.Vertical, LocalizationService.T("Вертикальная карточка"))
                };
                foreach (var l in layouts) LayoutCombo.Items.Add(l);
                LayoutCombo.SelectedItem = layouts.FirstOrDefault(x => x.Value == s.Layout) ?? layouts[0];

                ScaleCombo.Items.Clear();
                var scales = new[]
                {
                    new ChoiceItem<OverlayScale>(OverlayScale.Compact, LocalizationService.T("Компактный")),
                    new ChoiceItem<OverlayScale>(OverlayScale.Standard, LocalizationService.T("Стандартный")),
                    new ChoiceItem<OverlayScale>(OverlayScale.Large, LocalizationService.T("Крупный"))
                };
                foreach (var sc in scales) ScaleCombo.Items.Add(sc);
                // The fallback here is index 1, Standard, not the first item. This matches the
                // default in CommitSettings.
                ScaleCombo.SelectedItem = scales.FirstOrDefault(x => x.Value == s.Scale) ?? scales[1];

                IntervalCombo.Items.Clear();
                var intervals = new[]
                {
                    new ChoiceItem<int>(500, LocalizationService.T("0.5 сек (Плавно)")),
                    new ChoiceItem<int>(1000, LocalizationService.T("1 сек (Оптимально)")),
                    new ChoiceItem<int>(2000, LocalizationService.T("2 сек (Экономно)"))
                };
                foreach (var i in intervals) IntervalCombo.Items.Add(i);
                // Only 500, 1000 and 2000 ms are offered. A stored 750 shows as 1000, and the next
                // commit saves 1000.
                IntervalCombo.SelectedItem = intervals.FirstOrDefault(x => x.Value == s.RefreshIntervalMs) ?? intervals[1];

                UseAppThemeToggle.IsChecked = s.UseAppTheme;

                // Stored values outside 20–95 are clamped. For example, 10 shows as 20%, and it is
                // saved as 20 on the next commit.
                OpacitySlider.Value = Math.Clamp(s.BackgroundOpacityPercent, 20, 95);
                OpacityLabel.Text = $"{(int)OpacitySlider.Value}%";

                // This is set before UpdateStyleCardSelection, which reads it to highlight the
                // card and to enable or disable the telemetry-dependent controls.
                _selectedVisualStyle = s.VisualStyle;
                UpdateStyleCardSelection();
            }
            finally
            {
                _init = false;
            }
        }

        private void CommitSettings()
        {
            // Skipped while code is filling the controls, and before the page has loaded.
            if (_init || !IsLoaded) return;

            // Each commit builds a complete new settings object from the current control states. A
            // change to one control therefore also re-sends every other value. Each fallback
            // matches the default chosen in LoadFromSettings.
            var next = new OverlaySettings
            {
                Enabled = OverlayEnabledToggle.IsChecked == true,
                AutoStartWithTweaker = AutoStartToggle.IsChecked == true,
                Hotkey = (HotkeyCombo.SelectedItem as ChoiceItem<string>)?.Value ?? "F9",
                ShowFps = ShowFpsToggle.IsChecked == true,
                ShowFrametime = ShowFrametimeCheck.IsChecked == true,
                ShowOnePercentLow = ShowOnePercentCheck.IsChecked == true,
                ShowCpu = ShowCpuToggle.IsChecked == true,
                ShowCpuTemp = ShowCpuTempCheck.IsChecked == true,
                ShowGpu = ShowGpuToggle.IsChecked == true,
                ShowGpuTemp = ShowGpuTempCheck.IsChecked == true,
                ShowRam = ShowRamToggle.IsChecked == true,
                ShowProcessName = ShowProcessToggle.IsChecked == true,
                ShowPerCoreCpu = ShowPerCoreCpuCheck.IsChecked == true,
                ShowDetailedGpu = ShowDetailedGpuCheck.IsChecked == true,
                ShowFramerateGraph = ShowFramerateGraphCheck.IsChecked == true,
                VisualStyle = _selectedVisualStyle,
                Position = (PositionCombo.SelectedItem as ChoiceItem<OverlayPosition>)?.Value ?? OverlayPosition.TopLeft,
                CustomLeft = OverlayService.CurrentSettings.CustomLeft,
                CustomTop = OverlayService.CurrentSettings.CustomTop,
                Layout = (LayoutCombo.SelectedItem as ChoiceItem<OverlayLayoutMode>)?.Value ?? OverlayLayoutMode.Horizontal,
                Scale = (ScaleCombo.SelectedItem as ChoiceItem<OverlayScale>)?.Value ?? OverlayScale.Standard,
                RefreshIntervalMs = (IntervalCombo.SelectedItem as ChoiceItem<int>)?.Value ?? 1000,
                UseAppTheme = UseAppThemeToggle.IsChecked == true,
                BackgroundOpacityPercent = (int)Math.Round(OpacitySlider.Value)
            };

            OverlayService.ApplySettings(next);
        }

        private void UpdateStyleCardSelection()
        {
            // Each card's Tag must hold an OverlayVisualStyle name. A card whose Tag fails to
            // parse is always drawn as inactive.
            var cards = new[] { StyleCardClassic, StyleCardTelemetry, StyleCardRounded, StyleCardBars };
            foreach (var card in cards)
            {
                bool active = Enum.TryParse(card.Tag?.ToString(), out OverlayVisualStyle cardStyle) && cardStyle == _selectedVisualStyle;
                // SetResourceReference binds to the named theme resources, not fixed brushes, so
                // the highlight follows a theme change.
                card.SetResourceReference(Border.BorderBrushProperty, active ? "App.Accent" : "App.Border");
                card.SetResourceReference(Border.BackgroundProperty, active ? "App.NavActiveBg" : "App.SurfaceAlt");
            }

            // With the TelemetryText style, the telemetry details row is active and the layout
            // combo is disabled, with a hint shown in its place. Other styles dim the details row
            // to 0.48 opacity and disable it.
            bool telemetry = _selectedVisualStyle == OverlayVisualStyle.TelemetryText;
            TelemetryDetailsRow.IsEnabled = telemetry;
            TelemetryDetailsRow.Opacity = telemetry ? 1.0 : 0.48;
            LayoutCombo.IsEnabled = !telemetry;
            LayoutTelemetryHint.Visibility = telemetry ? Visibility.Visible : Visibility.Collapsed;
        }

        private void StyleCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clicks on cards whose Tag doesn't parse are ignored. A valid click updates the
            // highlight first, then commits the new style.
            if (sender is Border border && Enum.TryParse(border.Tag?.ToString(), out OverlayVisualStyle style))
            {
                _selectedVisualStyle = style;
                UpdateStyleCardSelection();
                CommitSettings();
            }
        }

        /// <summary>
        /// Shared handlers for the controls that have no special logic. Each one simply commits the
        /// whole page.
        /// </summary>
        private void AnySettingChanged(object sender, RoutedEventArgs e) => CommitSettings();
        private void AnySelectionChanged(object sender, SelectionChangedEventArgs e) => CommitSettings();

        private void DragPositionToggle_Changed(object sender, RoutedEventArgs e)
        {
            // Drag mode goes straight to OverlayService.SetDragMode. It is not part of
            // OverlaySettings, so CommitSettings is not called here.
            if (_init || !IsLoaded) return;
            var enabled = DragPositionToggle.IsChecked == true;
            OverlayService.SetDragMode(enabled);
            // When dragging ends, the position combo is re-synced to the position the service now
            // holds. _init is raised so that this selection change does not trigger another
            // commit.
            if (!enabled)
            {
                _init = true;
                try
                {
                    var current = OverlayService.CurrentSettings.Position;
                    foreach (var item in PositionCombo.Items)
                    {
                        if (item is ChoiceItem<OverlayPosition> c && c.Value == current)
                        {
                            PositionCombo.SelectedItem = c;
                            break;
                        }
                    }
                }
                finally
                {
                    _init = false;
                }
            }
        }

        private void OpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // ValueChanged can fire while InitializeComponent is still building the page, before
            // OpacityLabel is assigned, hence the null check. CommitSettings returns early in that
            // case, because the page is not loaded yet.
            if (OpacityLabel != null)
                OpacityLabel.Text = $"{(int)Math.Round(e.NewValue)}%";
            CommitSettings();
        }

        /// <summary>
        /// Pairs a stored value with its display text. ToString returns the label, and the combo
        /// boxes show that label for each item.
        /// </summary>
        private sealed record ChoiceItem<T>(T Value, string Label)
        {
            public override string ToString() => Label;
        }
    }
}
