/*
 * Draws a borderless, always-on-top telemetry overlay. ApplySettingsAndRender takes an
 * OverlaySettings and an OverlayTelemetrySnapshot, restyles the root border, rebuilds every child
 * of MetricsPanel in one of four visual styles, and then moves the window to its configured screen
 * anchor. The chosen style decides both the chrome set in ApplyStyle and the builder used:
 * BuildItems feeds the classic and rounded-glass layouts, BuildTelemetryEntries feeds the text
 * layout, and the bar layout reads the snapshot directly. ApplyStyle must run before any builder
 * because it sets the shared brush fields and the light-surface flag they read. Win32 extended
 * styles keep the window click-through and non-activating unless drag mode is on; in drag mode a
 * left-button drag moves the window and saves the spot as a custom position.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Runtime.InteropServices;
using IxleRen.Services;

namespace IxleRen.Windows;

public partial class OverlayWindow : Window
{
    /// <summary>
    /// Native handle captured in ApplyClickThroughStyles. It stays zero until the window source
    /// exists, and EnsureTopmost does nothing while it is zero.
    /// </summary>
    private nint _hwnd;
    /// <summary>
    /// Set by ApplyStyle from the brightness of the app theme surface. The glass and bar builders
    /// read it to switch tile and track brushes, so it is only current after ApplyStyle has run for
    /// the same render.
    /// </summary>
    private bool _isLightSurface;

    /// <summary>
    /// Palette read by the builders. These starting values are replaced on every ApplyStyle call,
    /// either from application theme resources or from the built-in frozen brushes further down.
    /// </summary>
    private Brush _labelBrush = Brushes.LightGray;
    private Brush _valueBrush = Brushes.White;
    private Brush _accentBrush = Brushes.CornflowerBlue;
    private Brush _warnBrush = Brushes.Gold;
    private Brush _dangerBrush = TelemetryCritBrush;
    private Brush _goodBrush = Brushes.LightGreen;

    public OverlayWindow()
    {
        InitializeComponent();
        // The HWND only exists once SourceInitialized fires, so the extended styles are applied
        // there rather than directly in the constructor.
        SourceInitialized += (_, _) => ApplyClickThroughStyles();
        // Re-anchoring on every size change keeps right- and bottom-anchored positions flush with
        // their edge as the content grows or shrinks after a render.
        SizeChanged += (_, _) => Reposition(OverlayService.CurrentSettings);
        MouseLeftButtonDown += OverlayWindow_MouseLeftButtonDown;
    }

    /// <summary>
    /// True while the window should accept mouse input and be dragged; false while it is
    /// click-through.
    /// </summary>
    private bool _dragMode;

    /// <summary>
    /// Switches between click-through and draggable, updating the cursor hint and the
    /// WS_EX_TRANSPARENT bit together. Called before the handle exists, it only records the flag,
    /// and the SourceInitialized handler applies the matching style later.
    /// </summary>
    public void SetDragMode(bool enabled)
    {
        _dragMode = enabled;
        Cursor = enabled ? System.Windows.Input.Cursors.SizeAll : System.Windows.Input.Cursors.Arrow;
        ApplyClickThroughStyles();
    }

    private void OverlayWindow_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Clicks are ignored unless drag mode is on; otherwise the window is meant to pass input
        // through.
        if (!_dragMode) return;
        try
        {
            // DragMove runs a modal move loop and returns once the button is released, so the Left
            // and Top read below are the final drop position.
            DragMove();
            // Dropping switches the anchor to Custom and persists whole-pixel coordinates, so
            // later Reposition calls clamp to this spot instead of snapping back to a preset
            // corner. Exceptions from the move or the save are caught and discarded.
            var s = OverlayService.CurrentSettings;
            s.Position = OverlayPosition.Custom;
            s.CustomLeft = System.Math.Round(Left);
            s.CustomTop = System.Math.Round(Top);
            OverlaySettings.Save(s);
        }
        catch {}
    }

    private void ApplyClickThroughStyles()
    {
        try
        {
            // Reads the current extended style and ORs in the tool-window bit (no taskbar button),
            // the no-activate bit (clicking never takes focus) and the topmost bit, keeping
            // whatever bits WPF already set.
            _hwnd = new WindowInteropHelper(this).Handle;
            // Before the HWND exists the helper returns zero; the SourceInitialized handler calls
            // this again once it does.
            if (_hwnd == IntPtr.Zero) return;
            long extended = GetWindowLongPtr64(_hwnd, GWL_EXSTYLE).ToInt64();
            extended |= WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_TOPMOST;
            // WS_EX_TRANSPARENT is the only bit drag mode toggles: cleared so the window receives
            // mouse input for dragging, set so input falls through to the windows beneath.
            if (_dragMode)
                extended &= ~WS_EX_TRANSPARENT;
            else
                extended |= WS_EX_TRANSPARENT;
            SetWindowLongPtr64(_hwnd, GWL_EXSTYLE, new IntPtr(extended));
        }
        catch {}
    }

    /// <summary>
    /// Standard Win32 values for the extended-style index and style bits, plus SetWindowPos flags
    /// that leave position, size and activation unchanged.
    /// </summary>
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x20;
    private const int WS_EX_TOOLWINDOW = 0x80;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOPMOST = 0x00000008;
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOACTIVATE = 0x0010;
    /// <summary>
    /// HWND_TOPMOST as SetWindowPos expects it, the sentinel handle value -1.
    /// </summary>
    private readonly static IntPtr HWND_TOPMOST = new IntPtr(-1);

    /// <summary>
    /// Re-asserts topmost z-order through SetWindowPos without moving, resizing or activating the
    /// window, so the overlay can be raised again above windows placed on top of it. Does nothing
    /// before the handle has been captured; failures are swallowed.
    /// </summary>
    public void EnsureTopmost()
    {
        if (_hwnd == IntPtr.Zero) return;
        try { SetWindowPos(_hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE); }
        catch {}
    }

    /// <summary>
    /// Pointer-sized variants of the window-long API; the extended style is carried as nint and
    /// widened to long while its bits are edited.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
    private static extern nint GetWindowLongPtr64(nint hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
    private static extern nint SetWindowLongPtr64(nint hWnd, int nIndex, nint dwNewLong);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);

    public void ApplySettingsAndRender(OverlaySettings s, OverlayTelemetrySnapshot data)
    {
        // ApplyStyle comes first because it sets the brush fields and _isLightSurface that every
        // builder below reads.
        ApplyStyle(s);
        // The text style is always stacked as rows, so the Horizontal layout setting is ignored
        // for it. For example, TelemetryText with Horizontal still yields a vertical panel.
        bool horizontal = s.VisualStyle != OverlayVisualStyle.TelemetryText &&
                          s.Layout == OverlayLayoutMode.Horizontal;
        MetricsPanel.Orientation = horizontal ? System.Windows.Controls.Orientation.Horizontal : System.Windows.Controls.Orientation.Vertical;

        ConfigureHeader(s, data);
        // Children are discarded and recreated on each render. No element carries over, so all
        // content comes from the settings and the snapshot passed in.
        MetricsPanel.Children.Clear();

        switch (s.VisualStyle)
        {
            case OverlayVisualStyle.TelemetryText:
                RenderTelemetryText(s, data);
                break;
            case OverlayVisualStyle.RoundedGlass:
                RenderRoundedGlass(s, data, horizontal);
                break;
            case OverlayVisualStyle.GamingBars:
                RenderGamingBars(s, data, horizontal);
                break;
            default:
                RenderClassic(s, data, horizontal);
                break;
        }

        // When the chosen builder added nothing, for example with every metric toggle off, a
        // single title line keeps the window from showing an empty frame.
        if (MetricsPanel.Children.Count == 0)
        {
            MetricsPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "G-Score Overlay", FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = s.VisualStyle == OverlayVisualStyle.TelemetryText ? TelemetryWhiteBrush : _valueBrush
            });
        }

        // Positions using the size from the previous layout pass; the SizeChanged handler
        // re-anchors once the new content has been measured and the size actually changes.
        Reposition(s);
    }

    private void ConfigureHeader(OverlaySettings s, OverlayTelemetrySnapshot data)
    {
        // The header row is hidden when process names are off or the snapshot has a blank name.
        // Otherwise every property of the shared dot and label is reassigned per style, because
        // these controls persist across renders and a style switch must not inherit the previous
        // style's size or colour.
        if (!s.ShowProcessName || string.IsNullOrWhiteSpace(data.ProcessName))
        {
            HeaderRow.Visibility = Visibility.Collapsed;
            return;
        }

        HeaderRow.Visibility = Visibility.Visible;
        ProcessLabel.Text = data.ProcessName;
        switch (s.VisualStyle)
        {
            case OverlayVisualStyle.TelemetryText:
                // The text style shows the name alone, in the fixed FPS label colour rather than a
                // theme brush.
                ProcessDot.Visibility = Visibility.Collapsed;
                ProcessLabel.Foreground = TelemetryFpsLabel;
                ProcessLabel.FontSize = 13.5;
                ProcessLabel.FontWeight = FontWeights.Bold;
                HeaderRow.Margin = new Thickness(0, 0, 0, 6);
                break;
            case OverlayVisualStyle.RoundedGlass:
                ProcessDot.Visibility = Visibility.Visible;
                ProcessDot.Width = ProcessDot.Height = 6;
                ProcessDot.CornerRadius = new CornerRadius(3);
                ProcessDot.Background = _goodBrush;
                ProcessLabel.Foreground = _valueBrush;
                ProcessLabel.FontSize = 11;
                ProcessLabel.FontWeight = FontWeights.SemiBold;
                HeaderRow.Margin = new Thickness(0, 0, 0, 6);
                break;
            case OverlayVisualStyle.GamingBars:
                ProcessDot.Visibility = Visibility.Visible;
                // The bars style turns the dot into a 3×11 vertical tick with a corner radius of
                // half its width.
                ProcessDot.Width = 3;
                ProcessDot.Height = 11;
                ProcessDot.CornerRadius = new CornerRadius(1.5);
                ProcessDot.Background = _accentBrush;
                ProcessLabel.Foreground = _labelBrush;
                ProcessLabel.FontSize = 10.5;
                ProcessLabel.FontWeight = FontWeights.SemiBold;
                HeaderRow.Margin = new Thickness(0, 0, 0, 7);
                break;
            default:
                ProcessDot.Visibility = Visibility.Visible;
                ProcessDot.Width = ProcessDot.Height = 6;
                ProcessDot.CornerRadius = new CornerRadius(3);
                ProcessDot.Background = _accentBrush;
                ProcessLabel.Foreground = _labelBrush;
                ProcessLabel.FontSize = 11;
                ProcessLabel.FontWeight = FontWeights.SemiBold;
                HeaderRow.Margin = new Thickness(0, 0, 0, 5);
                break;
        }
    }

    private void RenderClassic(OverlaySettings s, OverlayTelemetrySnapshot data, bool horizontal)
    {
        // Plain label/value pairs from BuildItems. Horizontal mode puts them on one line with a
        // faint 1-px divider before every item except the first; vertical mode makes one
        // two-column row per item.
        var items = BuildItems(s, data);
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            if (horizontal)
            {
                if (i > 0)
                    MetricsPanel.Children.Add(new System.Windows.Controls.Border
                    {
                        Width = 1, Height = 12, Margin = new Thickness(10, 0, 10, 0),
                        VerticalAlignment = VerticalAlignment.Center, Background = _labelBrush, Opacity = 0.28
                    });

                var panel = new System.Windows.Controls.StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center
                };
                panel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = item.Label, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                    Foreground = _labelBrush, Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center
                });
                panel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = item.Value, FontSize = 12.5, FontWeight = FontWeights.Bold,
                    Foreground = item.ValueBrush, VerticalAlignment = VerticalAlignment.Center
                });
                MetricsPanel.Children.Add(panel);
                continue;
            }

            // A star label column and an auto value column push every value to the right edge.
            // MinWidth 175 sets the narrowest row, and only rows after the first get the 4-px top
            // gap.
            var grid = new System.Windows.Controls.Grid
            {
                Margin = new Thickness(0, i == 0 ? 0 : 4, 0, 0), MinWidth = 175
            };
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = item.Label, FontSize = 11.5, Foreground = _labelBrush,
                Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center
            });
            var value = new System.Windows.Controls.TextBlock
            {
                Text = item.Value, FontSize = 12, FontWeight = FontWeights.Bold,
                Foreground = item.ValueBrush, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            System.Windows.Controls.Grid.SetColumn(value, 1);
            grid.Children.Add(value);
            MetricsPanel.Children.Add(grid);
        }
    }

    private void RenderTelemetryText(OverlaySettings s, OverlayTelemetrySnapshot data)
    {
        // Each entry becomes a five-column grid: a 68-px category label, then up to four number
        // cells in columns 1 to 4. Cells 0 and 1 sit right-aligned in the fixed 74- and 68-px
        // columns, so digits line up down the rows. Cells 2 and 3 go left-aligned into auto
        // columns with a 14-px gap, and any cell past the fourth is dropped.
        var entries = BuildTelemetryEntries(s, data);
        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            var grid = new System.Windows.Controls.Grid
            {
                Margin = new Thickness(0, i == 0 ? 0 : 2.5, 0, 0)
            };
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(68) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(74) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(68) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });

            grid.Children.Add(CreateTelemetryLabelBlock(entry.Category, entry.SubIndex, 14, entry.CategoryBrush));
            for (int c = 0; c < entry.Cells.Length && c < 4; c++)
            {
                var cell = entry.Cells[c];
                var numberBlock = CreateUnitNumberBlock(
                    cell.Number, cell.Unit, cell.Brush, 14,
                    c >= 2 ? new Thickness(14, 0, 0, 0) : default);
                numberBlock.HorizontalAlignment = c < 2 ? HorizontalAlignment.Right : HorizontalAlignment.Left;
                System.Windows.Controls.Grid.SetColumn(numberBlock, c + 1);
                grid.Children.Add(numberBlock);
            }
            MetricsPanel.Children.Add(grid);
        }

        // The graph box goes after the rows and gets its 8-px top gap only when at least one row
        // precedes it.
        if (s.ShowFramerateGraph)
            MetricsPanel.Children.Add(BuildFramerateGraph(data.FramerateHistory, data.Fps, entries.Count > 0));
    }

    /// <summary>
    /// Builds a boxed sparkline of recent FPS. The width of 262 minus the 1-px border and 8-px
    /// padding on each side leaves exactly 244 px, the canvas width that every x coordinate is
    /// scaled to.
    /// </summary>
    private System.Windows.Controls.Border BuildFramerateGraph(double[] history, double currentFps, bool addTopMargin)
    {
        // Stat Box
        var container = new System.Windows.Controls.Border
        {
            CornerRadius = new CornerRadius(6),
            Background = GraphBoxBg,
            BorderBrush = GraphBoxBorder,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(0, addTopMargin ? 8 : 0, 0, 0),
            Width = 262,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        var outerStack = new System.Windows.Controls.StackPanel();

        var topGrid = new System.Windows.Controls.Grid
        {
            Margin = new Thickness(0, 0, 0, 4)
        };
        topGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        topGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });

        topGrid.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "FRAMERATE",
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Foreground = TelemetryFpsLabel,
            VerticalAlignment = VerticalAlignment.Center
        });

        // Header text is the min–max over the history when there are at least two samples,
        // otherwise the current FPS, otherwise a dash. For example, history [52, 61, 58] gives
        // "52–61 FPS".
        string fpsText = "—";
        if (history != null && history.Length >= 2)
        {
            double minFps = double.MaxValue, maxFps = double.MinValue;
            foreach (var v in history)
            {
                if (v < minFps) minFps = v;
                if (v > maxFps) maxFps = v;
            }
            fpsText = $"{minFps:0}–{maxFps:0} FPS";
        }
        else if (currentFps > 0)
        {
            fpsText = $"{currentFps:0} FPS";
        }

        var rangeText = new System.Windows.Controls.TextBlock
        {
            Text = fpsText,
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = GraphLabelBrush,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // Tabular numerals give every digit the same width, so the right-aligned range text keeps
        // a steady width as values change.
        System.Windows.Documents.Typography.SetNumeralAlignment(rangeText, System.Windows.FontNumeralAlignment.Tabular);
        System.Windows.Controls.Grid.SetColumn(rangeText, 1);
        topGrid.Children.Add(rangeText);

        outerStack.Children.Add(topGrid);

        // The plot area is 38 px high. ClipToBounds hides anything drawn past the edges, such as
        // the round line caps at x = 0 and x = 244.
        var canvas = new System.Windows.Controls.Canvas { Width = 244, Height = 38, ClipToBounds = true };

        // Draw guideline at center
        canvas.Children.Add(new System.Windows.Shapes.Line
        {
            X1 = 0, X2 = 244, Y1 = 19, Y2 = 19,
            Stroke = GraphGridLine,
            StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 3, 3 }
        });

        if (history != null && history.Length >= 2)
        {
            double minFps = double.MaxValue, maxFps = double.MinValue;
            foreach (var v in history) { if (v < minFps) minFps = v; if (v > maxFps) maxFps = v; }
            // The vertical scale runs from 15% below the minimum (never below 0) to 12% above the
            // maximum, with at least 15 FPS of span so a nearly flat history stays a nearly flat
            // line. For example, min 40 and max 60 give lower 34, upper max(67.2, 49) = 67.2 and
            // range 33.2.
            double lowerBound = System.Math.Max(0, minFps * 0.85);
            double upperBound = System.Math.Max(maxFps * 1.12, lowerBound + 15.0);
            double range = System.Math.Max(1.0, upperBound - lowerBound);

            var linePoints = new PointCollection(history.Length);
            var fillPoints = new PointCollection(history.Length + 2);
            // The fill polygon starts at the bottom-left corner, walks through the samples and
            // returns along the bottom edge at x = 244, closing the area under the curve.
            fillPoints.Add(new Point(0, 38));

            for (int i = 0; i < history.Length; i++)
            {
                // Samples are spread evenly so the first lands at x = 0 and the last at x = 244.
                // With 5 samples the step is 244 / 4 = 61 px.
                double x = history.Length == 1 ? 244 : i * (244 / (double)(history.Length - 1));
                // The normalized value is clamped to 0–1 and mapped to y = 35 − 32·n, which lies
                // between 35 and 3 px. Continuing the example, 40 FPS gives n ≈ 0.18 and y ≈ 29.2,
                // and 60 FPS gives n ≈ 0.78 and y ≈ 9.9.
                double normalized = System.Math.Clamp((history[i] - lowerBound) / range, 0.0, 1.0);
                // Leave headroom within the mini-canvas
                double y = 35.0 - (normalized * 32.0);
                var pt = new Point(x, y);
                linePoints.Add(pt);
                fillPoints.Add(pt);
            }

            fillPoints.Add(new Point(244, 38));

            // Colour follows the live FPS when it is positive, else the newest sample. At 60 or
            // more the line uses the GPU label brush, from 30 up to 60 the warning brush, and
            // below 30 the FPS label brush, each with a matching translucent gradient fill.
            double curVal = currentFps > 0 ? currentFps : history[history.Length - 1];
            Brush lineColor = curVal >= 60 ? TelemetryGpuLabel : (curVal >= 30 ? _warnBrush : TelemetryFpsLabel);
            Brush fillColor = curVal >= 60 ? GraphGoodFill : (curVal >= 30 ? GraphWarnFill : GraphLowFill);

            // The fill is added before the line so that the stroke draws on top of it.
            canvas.Children.Add(new System.Windows.Shapes.Polygon
            {
                Points = fillPoints,
                Fill = fillColor
            });
            canvas.Children.Add(new System.Windows.Shapes.Polyline
            {
                Points = linePoints,
                Stroke = lineColor,
                StrokeThickness = 1.9,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            });
        }
        else
        {
            // Flatline
            canvas.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = 0, X2 = 244, Y1 = 34, Y2 = 34,
                Stroke = GraphGridLine,
                StrokeThickness = 1.5
            });
        }

        outerStack.Children.Add(canvas);
        container.Child = outerStack;

        return container;
    }

    private void RenderRoundedGlass(OverlaySettings s, OverlayTelemetrySnapshot data, bool horizontal)
    {
        // Uses the same items as the classic style, drawn on translucent tiles. On a light surface
        // the hero and normal tiles share one brush; on a dark surface the hero tile is slightly
        // more opaque.
        var items = BuildItems(s, data);
        var tile = _isLightSurface
            ? SubtleLightTile
            : SubtleDarkTile;
        var heroTile = _isLightSurface
            ? SubtleLightTile
            : SubtleDarkHeroTile;

        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            if (horizontal)
            {
                // In horizontal mode a hero item becomes a pill chip with a status dot (the good
                // brush when none is given) and a larger value. The chip carries its own 8-px left
                // gap, so no bullet separator is added before it.
                if (item.IsHero)
                {
                    var chip = new System.Windows.Controls.Border
                    {
                        CornerRadius = new CornerRadius(12),
                        Background = heroTile,
                        Padding = new Thickness(9, 3, 9, 3),
                        Margin = new Thickness(i == 0 ? 0 : 8, 0, 2, 0),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    var heroPanel = new System.Windows.Controls.StackPanel
                    {
                        Orientation = System.Windows.Controls.Orientation.Horizontal,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    heroPanel.Children.Add(CreateDot(item.DotBrush ?? _goodBrush, new Thickness(0, 0, 6, 0)));
                    heroPanel.Children.Add(new System.Windows.Controls.TextBlock
                    {
                        Text = item.Label, FontSize = 11, FontWeight = FontWeights.SemiBold,
                        Foreground = _labelBrush, Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center
                    });
                    heroPanel.Children.Add(new System.Windows.Controls.TextBlock
                    {
                        Text = item.Value, FontSize = 13, FontWeight = FontWeights.Bold,
                        Foreground = item.ValueBrush, VerticalAlignment = VerticalAlignment.Center
                    });
                    chip.Child = heroPanel;
                    MetricsPanel.Children.Add(chip);
                    continue;
                }

                // Non-hero items after the first get a faint bullet before them, and a dot only
                // when the item supplies one.
                if (i > 0)
                    MetricsPanel.Children.Add(new System.Windows.Controls.TextBlock
                    {
                        Text = "•", FontSize = 10, Foreground = _labelBrush,
                        Opacity = 0.45, Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center
                    });

                var panel = new System.Windows.Controls.StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center
                };
                if (item.DotBrush != null)
                    panel.Children.Add(CreateDot(item.DotBrush, new Thickness(0, 0, 5, 0)));
                panel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = item.Label, FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = _labelBrush, Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center
                });
                panel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = item.Value, FontSize = 12, FontWeight = FontWeights.Bold,
                    Foreground = item.ValueBrush, VerticalAlignment = VerticalAlignment.Center
                });
                MetricsPanel.Children.Add(panel);
                continue;
            }

            // Vertical mode gives one rounded tile per item. Hero rows get more padding, a
            // brighter label and a bigger value, and every row gets a leading dot, grey when the
            // item has none.
            var row = new System.Windows.Controls.Border
            {
                CornerRadius = new CornerRadius(10),
                Background = item.IsHero ? heroTile : tile,
                Padding = new Thickness(10, item.IsHero ? 6 : 5, 10, item.IsHero ? 6 : 5),
                Margin = new Thickness(0, i == 0 ? 0 : 4, 0, 0),
                MinWidth = 186
            };
            var rowGrid = new System.Windows.Controls.Grid();
            rowGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });

            var labelPanel = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 14, 0)
            };
            labelPanel.Children.Add(CreateDot(item.DotBrush ?? DotSubtleBrush, new Thickness(0, 0, 7, 0)));
            labelPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = item.Label, FontSize = item.IsHero ? 12 : 11.5,
                FontWeight = FontWeights.SemiBold, Foreground = item.IsHero ? _valueBrush : _labelBrush,
                VerticalAlignment = VerticalAlignment.Center
            });
            rowGrid.Children.Add(labelPanel);

            var value = new System.Windows.Controls.TextBlock
            {
                Text = item.Value, FontSize = item.IsHero ? 14 : 12,
                FontWeight = FontWeights.Bold, Foreground = item.ValueBrush,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center
            };
            System.Windows.Controls.Grid.SetColumn(value, 1);
            rowGrid.Children.Add(value);
            row.Child = rowGrid;
            MetricsPanel.Children.Add(row);
        }
    }

    private void RenderGamingBars(OverlaySettings s, OverlayTelemetrySnapshot data, bool horizontal)
    {
        // Builds cards straight from the settings and snapshot rather than BuildItems: one FPS
        // tile grouping FPS, frame time and 1% low, then CPU, GPU and RAM cards with progress
        // bars. firstCard lets only the first card, whichever that turns out to be, skip its
        // leading gap.
        var tile = _isLightSurface
            ? SubtleLightTile
            : SubtleDarkTile;
        var heroTile = _isLightSurface
            ? SubtleLightTile
            : SubtleDarkHeroTile;
        var track = _isLightSurface
            ? SubtleLightTrack
            : SubtleTrackBg;
        bool firstCard = true;

        // The FPS tile appears when any of its three metrics is on. Its colour bar and number use
        // fpsBrush: 45 FPS is at least 30 but under 60, so it takes the warning brush, and 0 or
        // less means no reading and takes the plain value brush.
        if (s.ShowFps || s.ShowFrametime || s.ShowOnePercentLow)
        {
            var fpsBrush = data.Fps <= 0 ? _valueBrush : data.Fps >= 60 ? _goodBrush : data.Fps >= 30 ? _warnBrush : _dangerBrush;
            var fpsTile = new System.Windows.Controls.Border
            {
                CornerRadius = new CornerRadius(10),
                Background = heroTile,
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0)
            };

            if (horizontal)
            {
                var hPanel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                hPanel.Children.Add(new System.Windows.Controls.Border { Width = 3, Height = 20, CornerRadius = new CornerRadius(1.5), Background = fpsBrush, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
                if (s.ShowFps)
                {
                    hPanel.Children.Add(new System.Windows.Controls.TextBlock { Text = data.Fps > 0 ? $"{data.Fps:0}" : "—", FontSize = 16, FontWeight = FontWeights.Bold, Foreground = fpsBrush, VerticalAlignment = VerticalAlignment.Center });
                    hPanel.Children.Add(new System.Windows.Controls.TextBlock { Text = "FPS", FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = _labelBrush, Margin = new Thickness(4, 3, 0, 0), VerticalAlignment = VerticalAlignment.Center });
                }
                if (s.ShowFrametime || s.ShowOnePercentLow)
                {
                    // Frame time and 1% low stack in a small column to the right of the number,
                    // with a 10-px gap only when the FPS number is present.
                    var extraPanel = new System.Windows.Controls.StackPanel { Margin = new Thickness(s.ShowFps ? 10 : 0, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                    if (s.ShowFrametime) extraPanel.Children.Add(new System.Windows.Controls.TextBlock { Text = data.FrametimeMs > 0 ? $"{data.FrametimeMs:0.0} ms" : "— ms", FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = _valueBrush });
                    if (s.ShowOnePercentLow) extraPanel.Children.Add(new System.Windows.Controls.TextBlock { Text = data.Low1PercentFps > 0 ? $"1%: {data.Low1PercentFps:0}" : "1%: —", FontSize = 10, Foreground = _labelBrush });
                    hPanel.Children.Add(extraPanel);
                }
                fpsTile.Child = hPanel;
            }
            else
            {
                // In the vertical tile the FPS number sits in the auto left column and the extras
                // are right-aligned in the star column. MinWidth 196 equals the vertical MinWidth
                // of the metric cards below, so their edges line up.
                var vGrid = new System.Windows.Controls.Grid { MinWidth = 196 };
                vGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
                vGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                if (s.ShowFps)
                {
                    var leftPanel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                    leftPanel.Children.Add(new System.Windows.Controls.Border { Width = 3, Height = 18, CornerRadius = new CornerRadius(1.5), Background = fpsBrush, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
                    leftPanel.Children.Add(new System.Windows.Controls.TextBlock { Text = data.Fps > 0 ? $"{data.Fps:0}" : "—", FontSize = 17, FontWeight = FontWeights.Bold, Foreground = fpsBrush, VerticalAlignment = VerticalAlignment.Center });
                    leftPanel.Children.Add(new System.Windows.Controls.TextBlock { Text = "FPS", FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = _labelBrush, Margin = new Thickness(4, 3, 0, 0), VerticalAlignment = VerticalAlignment.Center });
                    vGrid.Children.Add(leftPanel);
                }
                var extraPanel = new System.Windows.Controls.StackPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                if (s.ShowFrametime) extraPanel.Children.Add(new System.Windows.Controls.TextBlock { Text = data.FrametimeMs > 0 ? $"FT {data.FrametimeMs:0.0} ms" : "FT —", FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = _valueBrush, HorizontalAlignment = HorizontalAlignment.Right });
                if (s.ShowOnePercentLow) extraPanel.Children.Add(new System.Windows.Controls.TextBlock { Text = data.Low1PercentFps > 0 ? $"1% Low {data.Low1PercentFps:0}" : "1% Low —", FontSize = 10, Foreground = _labelBrush, HorizontalAlignment = HorizontalAlignment.Right });
                System.Windows.Controls.Grid.SetColumn(extraPanel, 1);
                vGrid.Children.Add(extraPanel);
                fpsTile.Child = vGrid;
            }

            MetricsPanel.Children.Add(fpsTile);
            firstCard = false;
        }

        if (s.ShowCpu || s.ShowCpuTemp)
        {
            // With load shown, the text is the load plus an optional temperature; 42.4% and 61 °C
            // give "42% · 61°C". With only temperature it is that reading or a dash, and the null
            // percent passed for that case leaves the card without a bar.
            string cpuText = s.ShowCpu
                ? $"{data.CpuPercent:0}%{(s.ShowCpuTemp && data.CpuTempC != null ? $" · {data.CpuTempC.Value:0}°C" : "")}"
                : (data.CpuTempC != null ? $"{data.CpuTempC.Value:0}°C" : "—");
            // Danger at 90% load or more, warning from 75%, otherwise the fixed CPU dot colour.
            // The GPU and RAM cards below use 95/82 and 92/82 in the same way.
            var cpuBrush = data.CpuPercent >= 90 ? _dangerBrush : data.CpuPercent >= 75 ? _warnBrush : DotCpuBrush;
            AddBarMetricCard("CPU", cpuText, s.ShowCpu ? data.CpuPercent : null, cpuBrush, tile, track, horizontal, ref firstCard);
        }

        if (s.ShowGpu || s.ShowGpuTemp)
        {
            string gpuText = s.ShowGpu
                ? $"{data.GpuPercent:0}%{(s.ShowGpuTemp && data.GpuTempC != null ? $" · {data.GpuTempC.Value:0}°C" : "")}"
                : (data.GpuTempC != null ? $"{data.GpuTempC.Value:0}°C" : "—");
            var gpuBrush = data.GpuPercent >= 95 ? _dangerBrush : data.GpuPercent >= 82 ? _warnBrush : DotGpuBrush;
            AddBarMetricCard("GPU", gpuText, s.ShowGpu ? data.GpuPercent : null, gpuBrush, tile, track, horizontal, ref firstCard);
        }

        if (s.ShowRam)
        {
            // Horizontal cards are narrower, so RAM uses a short form such as "7.5/16G"; vertical
            // cards add the percentage, as in "7.5 / 16 GB (47%)".
            string ramText = horizontal
                ? $"{data.RamUsedGb:0.0}/{data.RamTotalGb:0}G"
                : $"{data.RamUsedGb:0.0} / {data.RamTotalGb:0} GB ({data.RamPercent}%)";
            var ramBrush = data.RamPercent >= 92 ? _dangerBrush : data.RamPercent >= 82 ? _warnBrush : DotRamBrush;
            AddBarMetricCard("RAM", ramText, data.RamPercent, ramBrush, tile, track, horizontal, ref firstCard);
        }
    }

    /// <summary>
    /// Appends one card to MetricsPanel and clears the caller's flag through ref, so successive
    /// calls space themselves. The first card has no leading margin; later ones get 7 px on the
    /// left in a row or 6 px on top in a column.
    /// </summary>
    private void AddBarMetricCard(string label, string valueText, double? percent, Brush barBrush,
        Brush tileBg, Brush trackBg, bool horizontal, ref bool firstChild)
    {
        var border = new System.Windows.Controls.Border
        {
            CornerRadius = new CornerRadius(9),
            Background = tileBg,
            Padding = new Thickness(9, 6, 9, 6),
            MinWidth = horizontal ? 106 : 196,
            Margin = horizontal ? new Thickness(firstChild ? 0 : 7, 0, 0, 0) : new Thickness(0, firstChild ? 0 : 6, 0, 0)
        };
        firstChild = false;

        var panel = new System.Windows.Controls.StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var topRow = new System.Windows.Controls.Grid();
        topRow.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
        topRow.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        topRow.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = label, FontSize = 10.5, FontWeight = FontWeights.SemiBold,
            Foreground = _labelBrush, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center
        });
        var valueBlock = new System.Windows.Controls.TextBlock
        {
            Text = valueText, FontSize = 11.5, FontWeight = FontWeights.Bold,
            Foreground = _valueBrush, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        System.Windows.Controls.Grid.SetColumn(valueBlock, 1);
        topRow.Children.Add(valueBlock);
        panel.Children.Add(topRow);

        // No bar at all is drawn when percent is null.
        if (percent != null)
        {
            double clampedPercent = System.Math.Clamp(percent.Value, 0, 100);
            var progressTrack = new System.Windows.Controls.Border
            {
                Height = 4, CornerRadius = new CornerRadius(2), Background = trackBg,
                Margin = new Thickness(0, 5, 0, 0), ClipToBounds = true
            };
            var progressGrid = new System.Windows.Controls.Grid();
            // The fill is two star columns in the proportion p : 100 − p, so 37% gives 37* and 63*
            // and the bar scales with the card width. At 100% the second column keeps a weight of
            // 0.001 instead of 0.
            progressGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(clampedPercent, GridUnitType.Star) });
            progressGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(System.Math.Max(0.001, 100 - clampedPercent), GridUnitType.Star) });
            // Below 0.5% no fill element is added, so the track shows empty instead of a tiny
            // rounded sliver.
            if (clampedPercent > 0.5)
                progressGrid.Children.Add(new System.Windows.Controls.Border
                {
                    CornerRadius = new CornerRadius(2), Background = barBrush
                });
            progressTrack.Child = progressGrid;
            panel.Children.Add(progressTrack);
        }

        border.Child = panel;
        MetricsPanel.Children.Add(border);
    }

    private void ApplyStyle(OverlaySettings s)
    {
        // Compact scales by 0.88, Large by 1.16 and any other value by 1.0, applied equally to
        // both axes through the HUD transform.
        double scale = s.Scale switch
        {
            OverlayScale.Compact => 0.88,
            OverlayScale.Large => 1.16,
            _ => 1.0
        };
        HudScaleTransform.ScaleX = scale;
        HudScaleTransform.ScaleY = scale;

        // The opacity percent is clamped to 20–95 and mapped onto a byte. For example, 80% gives
        // round(0.8 × 255) = 204, and 10% is raised to 20%, giving 51.
        byte alpha = (byte)Math.Round(Math.Clamp(s.BackgroundOpacityPercent, 20, 95) / 100.0 * 255);
        var horizontal = s.Layout == OverlayLayoutMode.Horizontal;
        // Theme colours apply only when all five resources exist and each is a SolidColorBrush. If
        // any is missing or of another brush type, the built-in palette in the else branch is used
        // instead.
        if (s.UseAppTheme &&
            Application.Current?.Resources["App.Surface"] is SolidColorBrush surface &&
            Application.Current.Resources["App.Border"] is SolidColorBrush border &&
            Application.Current.Resources["App.Text"] is SolidColorBrush text &&
            Application.Current.Resources["App.TextMuted"] is SolidColorBrush muted &&
            Application.Current.Resources["App.IconAccent"] is SolidColorBrush accent)
        {
            var surfaceColor = surface.Color;
            // Weighted brightness of the surface colour on a 0–255 scale, where above 140 counts
            // as light. RGB(240, 240, 240) gives 240 and is light; RGB(32, 32, 32) gives 32 and is
            // dark.
            double luma = 0.299 * surfaceColor.R + 0.587 * surfaceColor.G + 0.114 * surfaceColor.B;
            _isLightSurface = luma > 140;
            // Color is a struct, so setting the alpha edits a local copy. The new brush keeps the
            // theme RGB with the user's opacity, and the shared theme brush is left unchanged.
            surfaceColor.A = alpha;
            RootBorder.Background = new SolidColorBrush(surfaceColor);
            RootBorder.BorderBrush = border;
            _labelBrush = muted;
            _valueBrush = text;
            _accentBrush = accent;
            // Each status brush falls back on its own when its resource is absent or not a Brush.
            _goodBrush = Application.Current.Resources["App.Success"] as System.Windows.Media.Brush ?? _accentBrush;
            _warnBrush = Application.Current.Resources["App.Warning"] as System.Windows.Media.Brush ?? Brushes.Gold;
            _dangerBrush = Application.Current.Resources["App.Danger"] as System.Windows.Media.Brush ?? TelemetryCritBrush;
        }
        else
        {
            // Built-in palette. The accent still follows the theme resource when one exists.
            _isLightSurface = false;
            RootBorder.Background = new SolidColorBrush(Color.FromArgb(alpha, 10, 16, 27));
            RootBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(102, 148, 163, 184));
            _labelBrush = DotSubtleBrush;
            _valueBrush = FreezeBrush(248, 250, 252);
            _accentBrush = Application.Current?.Resources["App.IconAccent"] as System.Windows.Media.Brush ?? DotGpuBrush;
            _goodBrush = TelemetryGpuLabel;
            _warnBrush = FreezeBrush(251, 191, 36);
            _dangerBrush = TelemetryCritBrush;
        }

        // Chrome per style. These assignments run after the palette, so, for example, the text
        // style's transparent background overrides the opacity-based fill chosen above.
        switch (s.VisualStyle)
        {
            case OverlayVisualStyle.TelemetryText:
                RootBorder.Margin = new Thickness(0);
                RootBorder.CornerRadius = new CornerRadius(0);
                RootBorder.BorderThickness = new Thickness(0);
                RootBorder.Padding = new Thickness(10, 7, 10, 7);
                RootBorder.Background = Brushes.Transparent;
                RootBorder.Effect = null;
                // The text style has no backing panel, so the tight shadow goes on the content
                // rather than on the border.
                ContentPanel.Effect = TextOutlineShadow;
                break;

            case OverlayVisualStyle.RoundedGlass:
                // Reposition subtracts this 10-px inset through edgePad, so the visible card ends
                // up the same distance from the screen edge as in the styles with no margin.
                RootBorder.Margin = new Thickness(10);
                RootBorder.CornerRadius = new CornerRadius(horizontal ? 22 : 18);
                RootBorder.BorderThickness = new Thickness(1);
                RootBorder.Padding = horizontal
                    ? new Thickness(14, 7, 14, 7)
                    : new Thickness(14, 11, 14, 11);
                // The gradient replaces the flat fill only when the theme is not requested. When
                // UseAppTheme is on but the resources were missing, the flat fallback set above
                // stays.
                if (!s.UseAppTheme)
                {
                    var topColor = Color.FromArgb(alpha, 20, 30, 51);
                    var bottomColor = Color.FromArgb(alpha, 10, 16, 29);
                    RootBorder.Background = new LinearGradientBrush(topColor, bottomColor, 90);
                    RootBorder.BorderBrush = new LinearGradientBrush(
                        Color.FromArgb(82, 255, 255, 255),
                        Color.FromArgb(30, 148, 163, 184),
                        90);
                }
                RootBorder.Effect = CardSoftShadow;
                ContentPanel.Effect = null;
                break;

            case OverlayVisualStyle.GamingBars:
                RootBorder.Margin = new Thickness(10);
                RootBorder.CornerRadius = new CornerRadius(14);
                RootBorder.BorderThickness = new Thickness(1);
                RootBorder.Padding = new Thickness(12, 10, 12, 10);
                if (!s.UseAppTheme)
                {
                    RootBorder.Background = new SolidColorBrush(Color.FromArgb(alpha, 10, 15, 28));
                    RootBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(77, 129, 140, 248));
                }
                RootBorder.Effect = CardSoftShadow;
                ContentPanel.Effect = null;
                break;

            default:
                RootBorder.Margin = new Thickness(0);
                RootBorder.CornerRadius = new CornerRadius(8);
                RootBorder.BorderThickness = new Thickness(1);
                RootBorder.Padding = new Thickness(12, 8, 12, 8);
                RootBorder.Effect = null;
                ContentPanel.Effect = null;
                break;
        }
    }

    private List<TelemetryEntry> BuildTelemetryEntries(OverlaySettings s, OverlayTelemetrySnapshot data)
    {
        // Rows come out in a fixed order: GPU, CPU, RAM, FPS, 1% LOW, FT. Each row is a category
        // with an optional subscript index and up to four number/unit cells.
        var entries = new List<TelemetryEntry>();

        if (s.ShowGpu || s.ShowGpuTemp)
        {
            // Detailed mode emits, per adapter, a GPU row (temperature, load, core clock and
            // power, each when available) and a MEM row (VRAM used and memory clock). A GPU row
            // with no cells is skipped, and a MEM row needs load display plus at least one
            // positive reading.
            if (s.ShowDetailedGpu &&
                data.GpuDetails is { Length: > 0 } gpus)
            {
                foreach (var gpu in gpus)
                {
                    string gpuIndex = gpu.Index.ToString();
                    var gpuCells = new List<TelemetryCell>(4);
                    // A load of 95% or more turns the load cell to the critical brush; every other
                    // cell uses the amber value brush.
                    var gpuHotBrush = gpu.UtilizationPercent >= 95 ? TelemetryCritBrush : TelemetryAmberVal;

                    if (s.ShowGpuTemp && gpu.TempC is { } tc)
                        gpuCells.Add(new TelemetryCell($"{tc:0}", "°C", TelemetryAmberVal));
                    if (s.ShowGpu)
                        gpuCells.Add(new TelemetryCell($"{gpu.UtilizationPercent:0}", "%", gpuHotBrush));
                    if (s.ShowGpu && gpu.CoreClockMhz is { } coreClock && coreClock > 0)
                        gpuCells.Add(new TelemetryCell($"{coreClock:0}", "MHz", TelemetryAmberVal));
                    if (s.ShowGpu && gpu.PowerWatts is { } power && power > 0)
                        gpuCells.Add(new TelemetryCell($"{power:0.0}", "W", TelemetryAmberVal));

                    if (gpuCells.Count > 0)
                        entries.Add(new TelemetryEntry("GPU", gpuIndex, TelemetryGpuLabel, gpuCells.ToArray()));

                    if (s.ShowGpu &&
                        ((gpu.VramUsedMb is { } vram and > 0) ||
                         (gpu.MemClockMhz is { } memClock and > 0)))
                    {
                        var memCells = new List<TelemetryCell>(2);
                        if (gpu.VramUsedMb is { } vramUsed and > 0)
                            memCells.Add(new TelemetryCell($"{vramUsed:0}", "MB", TelemetryAmberVal));
                        if (gpu.MemClockMhz is { } memClockMhz and > 0)
                            memCells.Add(new TelemetryCell($"{memClockMhz:0}", "MHz", TelemetryAmberVal));
                        entries.Add(new TelemetryEntry("MEM", gpuIndex, TelemetryGpuLabel, memCells.ToArray()));
                    }
                }
            }
            else
            {
                // Summary mode gives a single GPU row. When only temperature is requested and none
                // is reported, a dash cell keeps the row from being empty.
                var gpuHotBrush = data.GpuPercent >= 95 ? TelemetryCritBrush : TelemetryAmberVal;
                var gpuCells = new List<TelemetryCell>(2);
                if (s.ShowGpuTemp && data.GpuTempC is { } tempGpu)
                    gpuCells.Add(new TelemetryCell($"{tempGpu:0}", "°C", TelemetryAmberVal));
                if (s.ShowGpu)
                    gpuCells.Add(new TelemetryCell($"{data.GpuPercent:0}", "%", gpuHotBrush));
                else if (gpuCells.Count == 0)
                    gpuCells.Add(new TelemetryCell("—", "", gpuHotBrush));
                entries.Add(new TelemetryEntry("GPU", null, TelemetryGpuLabel, gpuCells.ToArray()));
            }
        }

        if (s.ShowCpu || s.ShowCpuTemp)
        {
            // Per-core rows, shown as CPU with subscript 1, 2 and so on, each repeat the package
            // temperature when it is shown. The total CPU row below is added whether or not these
            // are.
            if (s.ShowCpu && s.ShowPerCoreCpu &&
                data.CpuCoreLoads is { Length: > 0 } cores)
            {
                for (int i = 0; i < cores.Length; i++)
                {
                    double loadPercent = cores[i];
                    var brush = loadPercent >= 90 ? TelemetryCritBrush : TelemetryAmberVal;
                    var coreCells = new List<TelemetryCell>(2);
                    if (s.ShowCpuTemp && data.CpuTempC is { } tempCpu)
                        coreCells.Add(new TelemetryCell($"{tempCpu:0}", "°C", TelemetryAmberVal));
                    coreCells.Add(new TelemetryCell($"{loadPercent:0}", "%", brush));
                    entries.Add(new TelemetryEntry("CPU", (i + 1).ToString(), TelemetryCpuLabel,
                        coreCells.ToArray()));
                }
            }

            var totalCpuBrush = data.CpuPercent >= 90 ? TelemetryCritBrush : TelemetryAmberVal;
            var totalCells = new List<TelemetryCell>(2);
            if (s.ShowCpuTemp && data.CpuTempC is { } temp)
                totalCells.Add(new TelemetryCell($"{temp:0}", "°C", TelemetryAmberVal));
            if (s.ShowCpu)
                totalCells.Add(new TelemetryCell($"{data.CpuPercent:0}", "%", totalCpuBrush));
            else if (totalCells.Count == 0)
                totalCells.Add(new TelemetryCell("—", "", totalCpuBrush));
            entries.Add(new TelemetryEntry("CPU", null, TelemetryCpuLabel, totalCells.ToArray()));
        }

        if (s.ShowRam)
        {
            // RAM is shown in megabytes from the gigabyte reading; 7.5 GB gives 7680 MB.
            double usedMb = Math.Round(data.RamUsedGb * 1024);
            entries.Add(new TelemetryEntry("RAM", null, TelemetryRamLabel,
                new TelemetryCell($"{usedMb:0}", "MB", TelemetryAmberVal),
                new TelemetryCell($"{data.RamPercent}", "%", TelemetryAmberVal)));
        }

        // The FPS value is white, while 1% low and frame time use amber. Non-positive readings
        // show a dash but keep their unit.
        if (s.ShowFps)
            entries.Add(new TelemetryEntry("FPS", null, TelemetryFpsLabel,
                new TelemetryCell(data.Fps > 0 ? $"{data.Fps:0}" : "—", "FPS", TelemetryWhiteBrush)));
        if (s.ShowOnePercentLow)
            entries.Add(new TelemetryEntry("1% LOW", null, TelemetryFpsLabel,
                new TelemetryCell(data.Low1PercentFps > 0 ? $"{data.Low1PercentFps:0}" : "—", "FPS", TelemetryAmberVal)));
        if (s.ShowFrametime)
            entries.Add(new TelemetryEntry("FT", null, TelemetryFpsLabel,
                new TelemetryCell(data.FrametimeMs > 0 ? $"{data.FrametimeMs:0.0}" : "—", "ms", TelemetryAmberVal)));

        return entries;
    }

    /// <summary>
    /// Shared effects and brushes are frozen once. Frozen Freezables are read-only and need no
    /// change tracking, so every element the renders create can reuse them.
    /// </summary>
    private static readonly DropShadowEffect TextOutlineShadow = CreateShadow(3, 1.5, 0.96);
    private static readonly DropShadowEffect CardSoftShadow = CreateShadow(16, 3, 0.42);

    private static readonly Brush TelemetryGpuLabel = FreezeBrush(74, 222, 128);
    private static readonly Brush TelemetryCpuLabel = FreezeBrush(96, 165, 250);
    private static readonly Brush TelemetryRamLabel = FreezeBrush(34, 211, 238);
    private static readonly Brush TelemetryFpsLabel = FreezeBrush(251, 113, 133);
    private static readonly Brush TelemetryAmberVal = FreezeBrush(255, 159, 67);
    private static readonly Brush TelemetryUnitBrush = FreezeBrush(226, 232, 240, 210);
    private static readonly Brush TelemetryWhiteBrush = FreezeBrush(255, 255, 255);
    private static readonly Brush TelemetryCritBrush = FreezeBrush(248, 113, 113);
    /// <summary>
    /// Fixed dot colours for the built-in palette; the bar style also uses them for bars under the
    /// warning thresholds.
    /// </summary>
    private static readonly Brush DotCpuBrush = FreezeBrush(56, 189, 248);
    private static readonly Brush DotGpuBrush = FreezeBrush(129, 140, 248);
    private static readonly Brush DotRamBrush = FreezeBrush(45, 212, 191);
    private static readonly Brush DotSubtleBrush = FreezeBrush(148, 163, 184);
    /// <summary>
    /// Low-alpha white tiles serve dark surfaces and low-alpha black tiles serve light ones; the
    /// hero tile and the progress tracks step the alpha up.
    /// </summary>
    private static readonly Brush SubtleDarkTile = FreezeBrush(255, 255, 255, 18);
    private static readonly Brush SubtleDarkHeroTile = FreezeBrush(255, 255, 255, 26);
    private static readonly Brush SubtleTrackBg = FreezeBrush(255, 255, 255, 34);
    private static readonly Brush SubtleLightTile = FreezeBrush(0, 0, 0, 13);
    private static readonly Brush SubtleLightTrack = FreezeBrush(0, 0, 0, 26);
    private static readonly Brush GraphBoxBg = FreezeBrush(0, 0, 0, 88);
    private static readonly Brush GraphBoxBorder = FreezeBrush(255, 255, 255, 46);
    private static readonly Brush GraphGridLine = FreezeBrush(255, 255, 255, 38);
    private static readonly Brush GraphLabelBrush = FreezeBrush(203, 213, 225, 221);
    /// <summary>
    /// Vertical gradients from a partly opaque top to a nearly transparent bottom, used as the fill
    /// under the framerate line.
    /// </summary>
    private static readonly Brush GraphGoodFill = FreezeGradient(Color.FromArgb(85, 74, 222, 128), Color.FromArgb(8, 74, 222, 128));
    private static readonly Brush GraphWarnFill = FreezeGradient(Color.FromArgb(85, 251, 191, 36), Color.FromArgb(8, 251, 191, 36));
    private static readonly Brush GraphLowFill = FreezeGradient(Color.FromArgb(85, 251, 113, 133), Color.FromArgb(8, 251, 113, 133));

    /// <summary>
    /// Every shadow falls toward direction 315 degrees in black; only blur, depth and opacity vary
    /// between callers.
    /// </summary>
    private static DropShadowEffect CreateShadow(double blur, double depth, double opacity)
    {
        var shadow = new DropShadowEffect
        {
            BlurRadius = blur, ShadowDepth = depth, Direction = 315,
            Opacity = opacity, Color = Colors.Black
        };
        shadow.Freeze();
        return shadow;
    }

    private static Brush FreezeBrush(byte r, byte g, byte b, byte a = 255)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }

    private static Brush FreezeGradient(Color top, Color bottom)
    {
        // An angle of 90 runs the gradient from top to bottom.
        var brush = new LinearGradientBrush(top, bottom, 90);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// One row of the text style. params lets single-cell rows pass their cells inline; the
    /// renderer draws at most four.
    /// </summary>
    private sealed record TelemetryEntry(
        string Category,
        string? SubIndex,
        Brush CategoryBrush,
        params TelemetryCell[] Cells);

    private readonly record struct TelemetryCell(
        string Number,
        string Unit,
        Brush Brush);

    /// <summary>
    /// Bold category text followed by an optional subscript index four points smaller, but never
    /// under 9.5; at size 14 the index is 10.
    /// </summary>
    private static System.Windows.Controls.TextBlock CreateTelemetryLabelBlock(
        string text, string? subIndex, double size, Brush foreground)
    {
        var tb = new System.Windows.Controls.TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        System.Windows.Documents.Typography.SetNumeralAlignment(tb, System.Windows.FontNumeralAlignment.Tabular);
        tb.Inlines.Add(new System.Windows.Documents.Run(text)
        {
            FontSize = size, FontWeight = FontWeights.Bold, Foreground = foreground
        });
        if (!string.IsNullOrEmpty(subIndex))
        {
            tb.Inlines.Add(new System.Windows.Documents.Run(subIndex)
            {
                FontSize = Math.Max(9.5, size - 4), FontWeight = FontWeights.SemiBold,
                Foreground = foreground, BaselineAlignment = System.Windows.BaselineAlignment.Subscript
            });
        }
        return tb;
    }

    /// <summary>
    /// The unit follows after a space, 3.5 points smaller but at least 9.5 (10.5 at size 14), in
    /// the muted unit brush. An empty unit adds nothing, which is how the placeholder cells show a
    /// bare dash.
    /// </summary>
    private static System.Windows.Controls.TextBlock CreateUnitNumberBlock(
        string number, string unit, Brush numberBrush, double size, Thickness? margin = null)
    {
        var tb = new System.Windows.Controls.TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = margin ?? default
        };
        System.Windows.Documents.Typography.SetNumeralAlignment(tb, System.Windows.FontNumeralAlignment.Tabular);
        tb.Inlines.Add(new System.Windows.Documents.Run(number)
        {
            FontSize = size, FontWeight = FontWeights.Bold, Foreground = numberBrush
        });
        if (!string.IsNullOrEmpty(unit))
        {
            tb.Inlines.Add(new System.Windows.Documents.Run(" " + unit)
            {
                FontSize = Math.Max(9.5, size - 3.5),
                FontWeight = FontWeights.SemiBold, Foreground = TelemetryUnitBrush
            });
        }
        return tb;
    }

    /// <summary>
    /// A 6×6 border with corner radius 3, which makes a circle.
    /// </summary>
    private static System.Windows.Controls.Border CreateDot(Brush brush, Thickness margin)
    {
        return new System.Windows.Controls.Border
        {
            Width = 6,
            Height = 6,
            CornerRadius = new CornerRadius(3),
            Background = brush,
            Margin = margin,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Label/value pair for the classic and rounded-glass styles. DotBrush is optional, and IsHero
    /// marks the item drawn larger.
    /// </summary>
    public sealed record MetricChip(
        string Label,
        string Value,
        Brush ValueBrush,
        Brush? DotBrush = null,
        bool IsHero = false);

    private List<MetricChip> BuildItems(OverlaySettings s, OverlayTelemetrySnapshot data)
    {
        var items = new List<MetricChip>();

        // Fixed order: FPS, FT, 1% LOW, CPU, GPU, RAM. FPS is the only hero item, and its value
        // takes the good brush only when a reading is present.
        if (s.ShowFps)
        {
            var fpsText = data.Fps > 0 ? $"{data.Fps:0}" : "—";
            items.Add(new MetricChip("FPS", fpsText,
                data.Fps > 0 ? _goodBrush : _valueBrush, _goodBrush, IsHero: true));
        }
        if (s.ShowFrametime)
        {
            var ftText = data.FrametimeMs > 0 ? $"{data.FrametimeMs:0.0} ms" : "—";
            items.Add(new MetricChip("FT", ftText, _valueBrush, DotSubtleBrush));
        }
        if (s.ShowOnePercentLow)
        {
            var lowText = data.Low1PercentFps > 0 ? $"{data.Low1PercentFps:0}" : "—";
            items.Add(new MetricChip("1% LOW", lowText, _valueBrush, DotSubtleBrush));
        }
        if (s.ShowCpu)
        {
            var cpuText = $"{data.CpuPercent:0}%{(s.ShowCpuTemp && data.CpuTempC != null ? $" · {data.CpuTempC.Value:0}°C" : "")}";
            // CPU load at 90% or more switches to the warning brush; the GPU below does so from
            // 95%.
            var loadBrush = data.CpuPercent >= 90 ? _warnBrush : _valueBrush;
            items.Add(new MetricChip("CPU", cpuText, loadBrush, DotCpuBrush));
        }
        else if (s.ShowCpuTemp)
        {
            // Temperature without load becomes its own item labelled with the unit, showing a dash
            // when there is no reading.
            items.Add(new MetricChip("CPU °C", data.CpuTempC != null ? $"{data.CpuTempC.Value:0}°C" : "—", _valueBrush, DotCpuBrush));
        }
        if (s.ShowGpu)
        {
            var gpuText = $"{data.GpuPercent:0}%{(s.ShowGpuTemp && data.GpuTempC != null ? $" · {data.GpuTempC.Value:0}°C" : "")}";
            var loadBrush = data.GpuPercent >= 95 ? _warnBrush : _valueBrush;
            items.Add(new MetricChip("GPU", gpuText, loadBrush, DotGpuBrush));
        }
        else if (s.ShowGpuTemp)
        {
            items.Add(new MetricChip("GPU °C", data.GpuTempC != null ? $"{data.GpuTempC.Value:0}°C" : "—", _valueBrush, DotGpuBrush));
        }
        if (s.ShowRam)
        {
            items.Add(new MetricChip("RAM",
                $"{data.RamUsedGb:0.0}/{data.RamTotalGb:0} GB ({data.RamPercent}%)",
                _valueBrush, DotRamBrush));
        }

        return items;
    }

    public void Reposition(OverlaySettings s)
    {
        // Before the first layout pass ActualWidth and ActualHeight are zero, so the measured
        // DesiredSize is used. With neither available the call does nothing, and the SizeChanged
        // handler runs it again later.
        double width = ActualWidth > 0 ? ActualWidth : DesiredSize.Width;
        double height = ActualHeight > 0 ? ActualHeight : DesiredSize.Height;
        if (width <= 0 || height <= 0) return;

        // Positions are computed against the primary screen only.
        double screenW = SystemParameters.PrimaryScreenWidth;
        double screenH = SystemParameters.PrimaryScreenHeight;
        // Styles with the 10-px RootBorder inset subtract it from the margins, so the preset
        // margin becomes 6 and the bottom clearance 46 instead of 16 and 56, and the visible card
        // keeps the same gap. Both values are floored at 2.
        double edgePad = s.VisualStyle == OverlayVisualStyle.RoundedGlass ||
                         s.VisualStyle == OverlayVisualStyle.GamingBars
            ? 10
            : 0;
        double edgeMargin = Math.Max(2, 16 - edgePad);
        double bottomClearance = Math.Max(2, 56 - edgePad);
        // Preset anchors: TopRight on a 1920-px screen with a 300-px classic window gives Left =
        // 1920 − 300 − 16 = 1604 and Top = 16. The bottom anchors leave the larger bottom
        // clearance.
        switch (s.Position)
        {
            case OverlayPosition.TopRight:
                // Max(edgeMargin, ...) pins the window to the left edge instead of a negative Left
                // when it is wider than the screen.
                Left = Math.Max(edgeMargin, screenW - width - edgeMargin);
                Top = edgeMargin;
                break;
            case OverlayPosition.BottomLeft:
                Left = edgeMargin;
                Top = Math.Max(edgeMargin, screenH - height - bottomClearance);
                break;
            case OverlayPosition.BottomRight:
                Left = Math.Max(edgeMargin, screenW - width - edgeMargin);
                Top = Math.Max(edgeMargin, screenH - height - bottomClearance);
                break;
            case OverlayPosition.TopCenter:
                Left = Math.Max(edgeMargin, (screenW - width) / 2);
                Top = edgeMargin;
                break;
            case OverlayPosition.Custom:
                // Custom spots are clamped so the whole window stays on screen; a window wider or
                // taller than the screen is pinned at 0 on that axis.
                Left = Math.Clamp(s.CustomLeft, 0, Math.Max(0, screenW - width));
                Top = Math.Clamp(s.CustomTop, 0, Math.Max(0, screenH - height));
                break;
            // Any position not listed above uses the top-left margin.
            default:
                Left = edgeMargin;
                Top = edgeMargin;
                break;
        }
    }
}
