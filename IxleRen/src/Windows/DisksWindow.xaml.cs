/*
 * Shows a window that lists storage drives with a health estimate built from SMART data. When the
 * window loads, or when Refresh is clicked, ReloadAsync asks StorageService.GetHealthAsync for the
 * disk list. It builds one card per disk through BuildDiskCard and writes a summary naming the
 * lowest known health grade. Each card is assembled in code from a header, a proportional health
 * bar and a wrap panel of labelled chips. The _busy flag keeps reloads from overlapping. The
 * window can be dragged from any spot not inside a button or scroll viewer, and Escape closes it.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Wpf.Ui.Controls;
using Grid = System.Windows.Controls.Grid;
using Brushes = System.Windows.Media.Brushes;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using Border = System.Windows.Controls.Border;
using StackPanel = System.Windows.Controls.StackPanel;
using WrapPanel = System.Windows.Controls.WrapPanel;
using TextBlock = System.Windows.Controls.TextBlock;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;
using RowDefinition = System.Windows.Controls.RowDefinition;
using CornerRadius = System.Windows.CornerRadius;
using FontWeights = System.Windows.FontWeights;
using GridLength = System.Windows.GridLength;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Media = System.Windows.Media;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using TextTrimming = System.Windows.TextTrimming;
using TextWrapping = System.Windows.TextWrapping;
using Thickness = System.Windows.Thickness;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Visibility = System.Windows.Visibility;
using IxleRen.Services;

namespace IxleRen.Windows;

public partial class DisksWindow : Window
{
    public DisksWindow()
    {
        InitializeComponent();
        SubtitleText.Text = LocalizationService.T(
            "Оценка состояния накопителей по данным SMART. Значения ориентировочные.");
        LegendText.Text = LocalizationService.T(
            "Шкала: Отлично 90–100 % · Нормально 70–89 % · Плохо 40–69 % · Ужасно 0–39 %");
        UiAnimation.PrepareWindowOpen(this);
        // The first load waits for Loaded, so the card host, indicator and summary controls exist
        // before ReloadAsync touches them. ReloadAsync catches its own exceptions, so awaiting it
        // inside this async handler lets no SMART read failure escape.
        Loaded += async (_, _) =>
        {
            UiAnimation.AnimateWindowOpen(this, withScale: true, durationMs: 240);
            await ReloadAsync();
        };
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            Close();
    }

    /// <summary>
    /// Dragging must not steal clicks meant for buttons or scrolling, so this handler walks up the
    /// visual tree from the clicked element and gives up as soon as any ancestor is a ButtonBase or
    /// ScrollViewer.
    /// </summary>
    private void Root_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState != MouseButtonState.Pressed)
            return;

        DependencyObject? source = e.OriginalSource as DependencyObject;
        while (source != null)
        {
            if (source is ButtonBase
                || source is System.Windows.Controls.ScrollViewer)
            {
                return;
            }

            // VisualTreeHelper.GetParent only accepts visuals, so a non-visual source such as a
            // text Run ends the walk with null. A click on such text still starts a drag.
            source = source is Media.Visual
                ? Media.VisualTreeHelper.GetParent(source)
                : null;
        }

        // DragMove throws when the left button is no longer down at the time of the call. Any such
        // failure is swallowed, and the click is simply not turned into a drag.
        try
        {
            DragMove();
        }
        catch
        {
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
        => await ReloadAsync();

    /// <summary>
    /// Guards ReloadAsync against re-entry while an earlier load is still awaiting, for example
    /// when Refresh is clicked during the initial load. It is cleared only in the finally block.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Every early exit still passes through finally, which hides the indicator, re-enables Refresh
    /// and clears _busy. Old cards, summary and info text are wiped before the await, so stale
    /// cards never sit beside a new error or empty message.
    /// </summary>
    private async System.Threading.Tasks.Task ReloadAsync()
    {
        if (_busy) return;
        _busy = true;
        RefreshButton.IsEnabled = false;
        LoadingIndicator.Visibility = Visibility.Visible;
        InfoText.Visibility = Visibility.Collapsed;
        SummaryText.Text = string.Empty;
        DisksHost.Children.Clear();

        try
        {
            var disks = await StorageService.GetHealthAsync();

            if (disks.Count == 0)
            {
                ShowInfo(LocalizationService.T("Накопители не найдены."));
                return;
            }

            foreach (var disk in disks)
                DisksHost.Children.Add(BuildDiskCard(disk));

            // Disks without a percentage are dropped first, so the ?? 0 never applies. Ascending
            // order then puts the lowest score first. For example, with 95, null and 62, the 62
            // disk is picked. If every disk lacks a value, worst is null and the summary says
            // there is no data.
            var worst = disks
                .Where(d => d.HealthPercent != null)
                .OrderBy(d => d.HealthPercent ?? 0)
                .FirstOrDefault();
            SummaryText.Text = LocalizationService.TF(
                "Накопителей: {0} · худшая оценка: {1}",
                disks.Count,
                worst == null
                    ? LocalizationService.T("Нет данных")
                    : GradeWord(worst.HealthPercent));
        }
        catch (System.Exception ex)
        {
            // The localized prefix is joined with the raw exception text. By this point the cards
            // have already been cleared, so only the message shows.
            ShowInfo(LocalizationService.T("Ошибка чтения данных SMART.") + " " + ex.Message);
        }
        finally
        {
            LoadingIndicator.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = true;
            _busy = false;
        }
    }

    private void ShowInfo(string text)
    {
        InfoText.Text = text;
        InfoText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Falls back when there is no current Application, when the key is absent, or when the
    /// resource is not a Brush. The card still renders under any theme.
    /// </summary>
    private static Media.Brush Res(string key, Media.Brush fallback)
        => Application.Current?.Resources[key] as Media.Brush ?? fallback;

    /// <summary>
    /// A new brush with a fixed RGB colour is created on each call for the four known grades. Any
    /// other grade value gets the muted text brush.
    /// </summary>
    private static Media.Brush GradeBrush(StorageService.DiskGrade grade) => grade switch
    {
        StorageService.DiskGrade.Excellent =>
            new Media.SolidColorBrush(Media.Color.FromRgb(0x22, 0xC5, 0x5E)),
        StorageService.DiskGrade.Normal =>
            new Media.SolidColorBrush(Media.Color.FromRgb(0xA3, 0xE6, 0x35)),
        StorageService.DiskGrade.Poor =>
            new Media.SolidColorBrush(Media.Color.FromRgb(0xF5, 0x9E, 0x0B)),
        StorageService.DiskGrade.Terrible =>
            new Media.SolidColorBrush(Media.Color.FromRgb(0xEF, 0x44, 0x44)),
        _ => Res("App.TextMuted", Brushes.Gray)
    };

    /// <summary>
    /// Maps the percentage to a grade through StorageService.GradeOf and then to a localized word.
    /// Any grade outside the four listed ones reads as no data.
    /// </summary>
    private static string GradeWord(int? health) => StorageService.GradeOf(health) switch
    {
        StorageService.DiskGrade.Excellent => LocalizationService.T("Отлично"),
        StorageService.DiskGrade.Normal => LocalizationService.T("Нормально"),
        StorageService.DiskGrade.Poor => LocalizationService.T("Плохо"),
        StorageService.DiskGrade.Terrible => LocalizationService.T("Ужасно"),
        _ => LocalizationService.T("Нет данных")
    };

    /// <summary>
    /// The media type is left out when empty. Size uses the 0.# format, so 465.76 becomes 465.8 and
    /// 500.0 becomes 500. StatusWord is used as a localization key.
    /// </summary>
    private static string MetaLine(StorageService.DiskHealth disk)
    {
        var parts = new System.Collections.Generic.List<string>();
        if (!string.IsNullOrEmpty(disk.Media)) parts.Add(disk.Media);
        parts.Add($"{disk.SizeGb:0.#} {LocalizationService.T("ГБ")}");
        parts.Add(LocalizationService.T(disk.StatusWord));
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// The two star columns split the width in the ratio value to 100 - value. For example, 73
    /// gives 73* and 27*, so the fill covers 73 % of the track. Max(…, 1) keeps each star weight
    /// positive. At 100 the columns are 100* and 1*, so the fill reaches 100/101 of the width. Null
    /// counts as 0 for layout.
    /// </summary>
    private static Grid BuildHealthBar(int? percent, Media.Brush fillBrush, Media.Brush borderBrush)
    {
        int value = System.Math.Clamp(percent ?? 0, 0, 100);
        var grid = new Grid { Height = 8, Margin = new Thickness(0, 11, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(System.Math.Max(value, 1), GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(System.Math.Max(100 - value, 1), GridUnitType.Star) });
        var track = new Border
        {
            Background = borderBrush,
            CornerRadius = new CornerRadius(4),
            Opacity = 0.7
        };
        // The track spans both columns and is added first, so the fill drawn later sits on top of
        // it.
        Grid.SetColumnSpan(track, 2);
        grid.Children.Add(track);
        // A null or zero percentage adds no fill, which leaves only the faded track.
        if (percent.HasValue && value > 0)
        {
            var bar = new Border
            {
                Background = fillBrush,
                CornerRadius = new CornerRadius(4)
            };
            Grid.SetColumn(bar, 0);
            grid.Children.Add(bar);
        }
        return grid;
    }

    /// <summary>
    /// Only the label is localized here, so callers pass the value already formatted. The right and
    /// bottom margins space the chips inside the WrapPanel.
    /// </summary>
    private static Border BuildChip(
        string label,
        string value,
        Media.Brush background,
        Media.Brush borderBrush,
        Media.Brush muted)
    {
        return new Border
        {
            Background = background,
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(0, 0, 6, 6),
            Child = new TextBlock
            {
                Text = $"{LocalizationService.T(label)}: {value}",
                FontSize = 11.5,
                Foreground = muted
            }
        };
    }

    /// <summary>
    /// The accent colour comes from disk.Grade. The grade word comes from HealthPercent through
    /// GradeWord. The same accent is shared by the dot, the percentage, the grade word and the bar
    /// fill.
    /// </summary>
    private static Border BuildDiskCard(StorageService.DiskHealth disk)
    {
        var cardBg = Res("App.SurfaceAlt", Brushes.Transparent);
        var chipBg = Res("App.Background", Brushes.Transparent);
        var border = Res("App.Border", Brushes.Gray);
        var muted = Res("App.TextMuted", Brushes.Gray);
        var accent = GradeBrush(disk.Grade);

        var card = new Border
        {
            Background = cardBg,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 0, 0, 10)
        };

        // Three auto-height rows hold the header, the bar and the chips, in that order, as set
        // with SetRow below.
        var outer = new Grid();
        for (int i = 0; i < 3; i++)
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // The middle star column takes the space left over, so a long disk name is cut with an
        // ellipsis while the dot and percentage columns keep their natural width.
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        header.Children.Add(new Border
        {
            Width = 10,
            Height = 10,
            CornerRadius = new CornerRadius(5),
            Background = accent,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        });

        var titleStack = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        titleStack.Children.Add(new TextBlock
        {
            Text = disk.Name,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        titleStack.Children.Add(new TextBlock
        {
            Text = MetaLine(disk),
            FontSize = 12,
            Foreground = muted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 0)
        });
        Grid.SetColumn(titleStack, 1);
        header.Children.Add(titleStack);

        var healthStack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        healthStack.Children.Add(new TextBlock
        {
            Text = disk.HealthPercent is null ? "—" : $"{disk.HealthPercent} %",
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Foreground = accent,
            HorizontalAlignment = HorizontalAlignment.Right
        });
        healthStack.Children.Add(new TextBlock
        {
            Text = GradeWord(disk.HealthPercent),
            FontSize = 12,
            Foreground = accent,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 2, 0, 0)
        });
        Grid.SetColumn(healthStack, 2);
        header.Children.Add(healthStack);

        Grid.SetRow(header, 0);
        outer.Children.Add(header);

        var bar = BuildHealthBar(disk.HealthPercent, accent, border);
        Grid.SetRow(bar, 1);
        outer.Children.Add(bar);

        var chips = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        // The chip order is fixed. A missing media type or a null numeric value is shown as a dash
        // instead of being left out, so every card has the same set of chips.
        chips.Children.Add(BuildChip("Тип", string.IsNullOrEmpty(disk.Media) ? "—" : disk.Media, chipBg, border, muted));
        chips.Children.Add(BuildChip("Объём", $"{disk.SizeGb:0.#} {LocalizationService.T("ГБ")}", chipBg, border, muted));
        chips.Children.Add(BuildChip("Состояние", LocalizationService.T(disk.StatusWord), chipBg, border, muted));
        chips.Children.Add(BuildChip("Температура", disk.Temperature is null ? "—" : $"{disk.Temperature} °C", chipBg, border, muted));
        chips.Children.Add(BuildChip("Макс. температура", disk.TemperatureMax is null ? "—" : $"{disk.TemperatureMax} °C", chipBg, border, muted));
        chips.Children.Add(BuildChip("Износ", disk.WearPercent is null ? "—" : $"{disk.WearPercent} %", chipBg, border, muted));
        chips.Children.Add(BuildChip("Наработка", disk.PowerOnHours is null ? "—" : LocalizationService.TF("{0} ч", disk.PowerOnHours), chipBg, border, muted));
        chips.Children.Add(BuildChip("Ошибки чтения", disk.ReadErrors?.ToString() ?? "—", chipBg, border, muted));
        chips.Children.Add(BuildChip("Ошибки записи", disk.WriteErrors?.ToString() ?? "—", chipBg, border, muted));
        // PredictFailure is three-way: null shows a dash, true shows the possible-failure text,
        // and false shows the all-clear text.
        chips.Children.Add(BuildChip(
            "SMART-прогноз",
            disk.PredictFailure is null
                ? "—"
                : (disk.PredictFailure.Value
                    ? LocalizationService.T("Возможен сбой")
                    : LocalizationService.T("Всё в порядке")),
            chipBg,
            border,
            muted));

        Grid.SetRow(chips, 2);
        outer.Children.Add(chips);

        card.Child = outer;
        return card;
    }
}
