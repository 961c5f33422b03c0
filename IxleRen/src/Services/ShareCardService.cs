/*
 * Builds a themed WPF visual tree for a shareable card in memory, renders it to a PNG bitmap,
 * places the image on the clipboard and also saves it under the per-user local application data
 * folder. One card is built from a benchmark result and its metric list, the other from
 * preformatted PC spec strings. Both builders resolve their brushes through BrushFromResource,
 * append the shared footer from BuildFooter, and pass the finished element to RenderAndCopy, which
 * runs layout, renders, copies to the clipboard and writes the file, in that order. Each call
 * creates new elements and a new timestamped file, and nothing is kept between calls.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IxleRen.Services;

/// <summary>
/// Генерация PNG-карточек (результат бенчмарка / спеки ПК): в буфер обмена и
/// дополнительно в %LocalAppData%\G-Score\shares. Цвета берутся из ресурсов
/// приложения, при их отсутствии — из встроенных запасных значений.
/// </summary>
public static class ShareCardService
{
    /// <summary>
    /// The path is recomputed on every access and may not exist yet, because RenderAndCopy creates
    /// the directory only just before it writes a file.
    /// </summary>
    public static string SharesFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "G-Score", "shares");

    /// <summary>Карточка результата бенчмарка G-Score For PC → в буфер. Возвращает путь к сохранённому PNG.</summary>
    public static string CopyBenchmarkCardToClipboard(BenchmarkResult result, BenchmarkResult? previous)
    {
        // Brushes are resolved once per call, so every element on the card shares these instances;
        // a missing theme resource falls back to the fixed hex color given here.
        var bg = BrushFromResource("App.Background", "#050a14");
        var surface = BrushFromResource("App.Surface", "#0c1528");
        var surfaceAlt = BrushFromResource("App.SurfaceAlt", "#101e36");
        var border = BrushFromResource("App.Border", "#1a2840");
        var accent = BrushFromResource("App.Accent", "#6366f1");
        var iconAccent = BrushFromResource("App.IconAccent", "#818cf8");
        var text = BrushFromResource("App.Text", "#f8fafc");
        var muted = BrushFromResource("App.TextMuted", "#94a3b8");

        // This width must stay equal to the width passed to RenderAndCopy below, because that
        // value is the layout width; the card height comes from the measured content instead.
        var card = new Border
        {
            Width = 760,
            Background = bg,
            BorderBrush = accent,
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(28, 24, 28, 24)
        };
        var stack = new StackPanel();

        // Шапка: название CPU + теги ОС / дата + индекс
        var header = new Grid { Margin = new Thickness(0, 0, 0, 18) };
        // The star column takes whatever width the Auto-sized score badge leaves, so a long CPU
        // name is cut with an ellipsis rather than pushing the badge off the card.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var leftHeader = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        leftHeader.Children.Add(new TextBlock
        {
            Text = "⚡ IXLEREN · BENCHMARK",
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Foreground = iconAccent
        });
        leftHeader.Children.Add(new TextBlock
        {
            Text = result.CpuName,
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Foreground = text,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 4, 0, 2)
        });
        leftHeader.Children.Add(new TextBlock
        {
            Text = $"{result.OsLabel} · {LocalizationService.T("потоков")}: {result.LogicalCores} · {result.Created:dd.MM.yyyy HH:mm}",
            FontSize = 12,
            Foreground = muted
        });
        Grid.SetColumn(leftHeader, 0);
        header.Children.Add(leftHeader);

        var scoreBadge = new Border
        {
            Background = surfaceAlt,
            BorderBrush = accent,
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(20, 10, 20, 10),
            Margin = new Thickness(16, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        var scoreStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        scoreStack.Children.Add(new TextBlock
        {
            Text = Math.Round(result.Index, 0).ToString("0", CultureInfo.CurrentCulture),
            FontSize = 34,
            FontWeight = FontWeights.Bold,
            Foreground = iconAccent,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        scoreStack.Children.Add(new TextBlock
        {
            Text = LocalizationService.T("Индекс G-Score"),
            FontSize = 11,
            Foreground = muted,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        scoreBadge.Child = scoreStack;
        Grid.SetColumn(scoreBadge, 1);
        header.Children.Add(scoreBadge);
        stack.Children.Add(header);

        // Метрики
        var metricsPanel = new Border
        {
            Background = surface,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(18, 14, 18, 14)
        };
        var metricsStack = new StackPanel();

        for (var i = 0; i < result.Metrics.Count; i++)
        {
            var metric = result.Metrics[i];
            // The first row gets no top margin, so the 8-unit gap appears only between rows and
            // not above the first one.
            var row = new Grid { Margin = new Thickness(0, i == 0 ? 0 : 8, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            row.Children.Add(new TextBlock
            {
                Text = LocalizationService.T(metric.Title),
                FontSize = 13,
                Foreground = text,
                VerticalAlignment = VerticalAlignment.Center
            });

            // Zero or negative values count as missing and show the localized "no data" text.
            // Otherwise the value is rounded to one decimal and formatted with "0.#" in the
            // current culture, so 12.34 shows as "12.3" and 12.04 shows as "12".
            var valueText = metric.Value <= 0
                ? LocalizationService.T("нет данных")
                : $"{Math.Round(metric.Value, 1):0.#} {LocalizationService.T(metric.Unit)}";
            var value = new TextBlock
            {
                Text = valueText,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = iconAccent,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(value, 1);
            row.Children.Add(value);

            metricsStack.Children.Add(row);
        }

        metricsPanel.Child = metricsStack;
        stack.Children.Add(metricsPanel);

        stack.Children.Add(BuildFooter(muted, iconAccent));

        card.Child = stack;
        // The returned path is the saved PNG; the clipboard already holds the same image by the
        // time this returns.
        return RenderAndCopy(card, 760, "G-Score-Benchmark");
    }

    /// <summary>Карточка «Информация о ПК» из вкладки «Оптимизация» → в буфер.</summary>
    public static string CopyPcInfoCardToClipboard(
        string machineName, string osText, string cpuText, string gpuText, string ramText, string boardText, string diskText,
        string biosText = "", string networkText = "")
    {
        // This uses the same theme lookup as the benchmark card but without the alternate surface
        // brush, since that brush is used only for the score badge.
        var bg = BrushFromResource("App.Background", "#050a14");
        var surface = BrushFromResource("App.Surface", "#0c1528");
        var border = BrushFromResource("App.Border", "#1a2840");
        var accent = BrushFromResource("App.Accent", "#6366f1");
        var iconAccent = BrushFromResource("App.IconAccent", "#818cf8");
        var text = BrushFromResource("App.Text", "#f8fafc");
        var muted = BrushFromResource("App.TextMuted", "#94a3b8");

        // This local function captures the brushes above and builds one titled tile. Its body goes
        // through TruncateLines, so an empty body shows a dash, and more than 40 non-empty lines
        // are cut off with a trailing ellipsis line.
        Border SpecTile(string title, string body)
        {
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = iconAccent,
                Margin = new Thickness(0, 0, 0, 6)
            });
            stack.Children.Add(new TextBlock
            {
                Text = TruncateLines(body, 40),
                FontSize = 12,
                Foreground = text,
                TextWrapping = TextWrapping.Wrap
            });
            var tile = new Border
            {
                Background = surface,
                BorderBrush = border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 10)
            };
            tile.Child = stack;
            return tile;
        }

        // As with the benchmark card, this 820 must match the width passed to RenderAndCopy.
        var card = new Border
        {
            Width = 820,
            Background = bg,
            BorderBrush = accent,
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(28, 24, 28, 24)
        };
        var stack = new StackPanel();

        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
        header.Children.Add(new TextBlock
        {
            Text = "⚡ IXLEREN · SYSTEM SPECS",
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Foreground = iconAccent
        });
        header.Children.Add(new TextBlock
        {
            Text = $"{machineName} · {DateTime.Now:dd.MM.yyyy}",
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Foreground = text,
            Margin = new Thickness(0, 4, 0, 0)
        });
        stack.Children.Add(header);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The fixed 12-unit middle column acts as a gutter, and the two star columns split the
        // remaining width equally.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var leftCol = new StackPanel();
        var rightCol = new StackPanel();
        leftCol.Children.Add(SpecTile(LocalizationService.T("Процессор"), cpuText));
        leftCol.Children.Add(SpecTile(LocalizationService.T("Видеокарта"), gpuText));
        leftCol.Children.Add(SpecTile(LocalizationService.T("Оперативная память"), ramText));
        // Network and BIOS tiles are added only when their text is non-blank, while every other
        // tile is always shown, with a dash when empty. Each column stacks on its own, so the two
        // columns can end at different heights.
        if (!string.IsNullOrWhiteSpace(networkText))
        {
            leftCol.Children.Add(SpecTile(LocalizationService.T("Сеть"), networkText));
        }

        rightCol.Children.Add(SpecTile(LocalizationService.T("Операционная система"), osText));
        rightCol.Children.Add(SpecTile(LocalizationService.T("Материнская плата"), boardText));
        if (!string.IsNullOrWhiteSpace(biosText))
        {
            // This tile title is a fixed label and does not go through localization like the
            // others.
            rightCol.Children.Add(SpecTile("BIOS / UEFI", biosText));
        }
        rightCol.Children.Add(SpecTile(LocalizationService.T("Накопители"), diskText));

        Grid.SetColumn(leftCol, 0);
        Grid.SetColumn(rightCol, 2);
        grid.Children.Add(leftCol);
        grid.Children.Add(rightCol);

        stack.Children.Add(grid);
        stack.Children.Add(BuildFooter(muted, iconAccent));

        card.Child = stack;
        return RenderAndCopy(card, 820, "G-Score-Specs");
    }

    /// <summary>
    /// The left cell shows the signed-in account's display name and number through a localized
    /// format when AccountService.Current is non-null, and a fixed app name otherwise. The right
    /// cell is a fixed brand label drawn in the accent brush passed in.
    /// </summary>
    private static UIElement BuildFooter(Brush muted, Brush accent)
    {
        var footer = new Grid { Margin = new Thickness(0, 14, 0, 0) };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var profile = AccountService.Current is { } account
            ? LocalizationService.TF("Профиль: {0} ({1})", account.DisplayName, account.AccountNumber)
            : "G-Score for PC";

        footer.Children.Add(new TextBlock
        {
            Text = profile,
            FontSize = 11,
            Foreground = muted,
            VerticalAlignment = VerticalAlignment.Center
        });

        var brand = new TextBlock
        {
            Text = "G-Score for PC v2.0",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = accent,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(brand, 1);
        footer.Children.Add(brand);

        return footer;
    }

    /// <summary>
    /// Splitting on both '\r' and '\n' with RemoveEmptyEntries treats CRLF as a single break but
    /// also drops blank lines, so "A\r\n\r\nB" becomes "A\nB". With maxLines 40 and 45 input lines,
    /// the first 40 are kept and a line holding "…" is appended.
    /// </summary>
    private static string TruncateLines(string input, int maxLines)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return "—";
        }

        var lines = input.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        return lines.Length <= maxLines
            ? string.Join("\n", lines)
            : string.Join("\n", lines[..maxLines]) + "\n…";
    }

    /// <summary>
    /// The element is never hosted in a window, so layout runs here explicitly. Measure uses
    /// unbounded height so the content sizes itself vertically, the height is rounded up with a
    /// floor of 260, and Arrange and UpdateLayout finish layout before anything is rendered.
    /// </summary>
    private static string RenderAndCopy(FrameworkElement element, double width, string filePrefix)
    {
        element.Measure(new Size(width, double.PositiveInfinity));
        var size = element.DesiredSize;
        var height = Math.Max(260, Math.Ceiling(size.Height));
        element.Arrange(new Rect(0, 0, width, height));
        element.UpdateLayout();

        // Rendering at twice the logical size with 192 DPI (2 × 96) keeps the logical size while
        // doubling the pixels: a 760 × 300 card becomes 1520 × 600 pixels.
        var dpiScale = 2.0; // локально фиксированный scale рендера, не зависит от монитора
        var pixelWidth = (int)Math.Round(width * dpiScale);
        var pixelHeight = (int)Math.Round(height * dpiScale);
        var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, 192, 192, PixelFormats.Pbgra32);
        bitmap.Render(element);
        // Freezing makes the bitmap immutable before it is handed to the clipboard and to the
        // encoder.
        bitmap.Freeze();

        // The clipboard is set before the file is written, so if creating the directory or writing
        // the file throws, the image is already on the clipboard even though no path is returned.
        Clipboard.SetImage(bitmap);

        Directory.CreateDirectory(SharesFolder);
        // The timestamp has one-second resolution, so two cards with the same prefix made within
        // the same second get the same name, and FileMode.Create overwrites the earlier file.
        var path = Path.Combine(SharesFolder, $"{filePrefix}-{DateTime.Now:yyyyMMdd-HHmmss}.png");
        using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            encoder.Save(stream);
        }

        return path;
    }

    /// <summary>
    /// Returns the application resource only when it is a Brush. A null Application.Current, a
    /// missing key, a value that is not a brush, or any exception during the lookup all lead to a
    /// new frozen solid brush built from the fallback hex string.
    /// </summary>
    private static Brush BrushFromResource(string key, string fallbackHex)
    {
        try
        {
            if (Application.Current?.Resources[key] is Brush b)
            {
                return b;
            }
        }
        catch
        {
        }

        // This parse sits outside the try block, so an invalid fallback string would throw to the
        // caller instead of being swallowed.
        var fallback = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallbackHex));
        fallback.Freeze();
        return fallback;
    }
}
