/*
 * Shows a full-window imitation of a stop-error screen: localized text, a stop code, a rising
 * percentage and a generated QR-style image. The constructor fills all text once and builds the
 * bitmap. It also wires a DispatcherTimer that starts on Loaded and stops on Closed or once the
 * count has reached 100. Each tick raises the _percent field by a random step and picks a new
 * random interval, so progress moves unevenly. Escape or a double-click closes the window.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using IxleRen.Services;

namespace IxleRen.Windows;

public partial class FakeBsodWindow : Window
{
    private readonly DispatcherTimer _timer;
    private int _percent;

    public FakeBsodWindow(string? stopCode = null)
    {
        InitializeComponent();

        MainMessageText.Text = LocalizationService.T("На вашем ПК возникла проблема, и его необходимо перезагрузить. Мы лишь собираем некоторые сведения об ошибке, а затем будет выполнена перезагрузка.");
        SupportText.Text = LocalizationService.T("Дополнительные сведения об этой проблеме и возможных способах ее решения см. на странице https://www.windows.com/stopcode");
        CallerText.Text = LocalizationService.T("Если вы обратитесь в службу поддержки, передайте ей следующие сведения:");
        // A null, empty or whitespace-only stopCode falls back to the default code; any other
        // value is shown trimmed.
        var stopCodeText = string.IsNullOrWhiteSpace(stopCode) ? "CRITICAL_PROCESS_DIED" : stopCode.Trim();
        StopCodeText.Text = LocalizationService.TF("Код остановки: {0}", stopCodeText);
        ProgressText.Text = LocalizationService.TF("{0}% завершено", 0);
        QrImage.Source = BuildAuthenticQrBitmap();

        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(950) };
        _timer.Tick += delegate
            {
                if (_percent >= 100)
                {
                    _timer.Stop();
                    return;
                }
                // Next(7, 22) yields 7 to 21, so reaching 100 takes 5 to 15 ticks; Math.Min caps
                // the last step (95 + 12 shows 100), and the following tick stops the timer.
                _percent = Math.Min(100, _percent + Random.Shared.Next(7, 22));
                ProgressText.Text = LocalizationService.TF("{0}% завершено", _percent);
                // After the fixed first 950 ms, each wait is 550 to 1449 ms.
                _timer.Interval = TimeSpan.FromMilliseconds(Random.Shared.Next(550, 1450));
            };

        Loaded += delegate
            {
                // Activate and Focus bring the window forward so its key handler gets Escape; the
                // timer runs only once the window is shown.
                Activate();
                Focus();
                _timer.Start();
            };
        Closed += delegate { _timer.Stop(); };
    }

    private static BitmapSource BuildAuthenticQrBitmap()
    {
        const int n = 25;
        var matrix = new bool[n, n];
        var reserved = new bool[n, n];

        // Draws a 7x7 finder (dark ring, light ring, dark 3x3 core) with a one-module light border
        // from -1 to 7, skipping cells outside the grid; all are marked reserved so the fill
        // leaves them alone.
        void SetFinder(int r0, int c0)
        {
            for (var r = -1; r <= 7; r++)
                for (var c = -1; c <= 7; c++)
                {
                    var rr = r0 + r;
                    var cc = c0 + c;
                    if (rr < 0 || rr >= n || cc < 0 || cc >= n)
                        continue;
                    reserved[rr, cc] = true;
                    matrix[rr, cc] = (r is >= 0 and <= 6 && c is >= 0 and <= 6) &&
                        ((r is 0 or 6 || c is 0 or 6) || (r is >= 2 and <= 4 && c is >= 2 and <= 4));
                }
        }

        SetFinder(0, 0);
        SetFinder(0, n - 7);
        SetFinder(n - 7, 0);

        // Alignment square at rows and columns 16 to 20: dark outer ring and dark centre at 18,18,
        // light in between.
        for (var r = 16; r < 21; r++)
            for (var c = 16; c < 21; c++)
            {
                reserved[r, c] = true;
                matrix[r, c] = (r is 16 or 20 || c is 16 or 20) || (r == 18 && c == 18);
            }

        // Timing lines along row 6 and column 6 from index 8 to 16, dark on even indices, linking
        // the finders.
        for (var i = 8; i <= 16; i++)
        {
            reserved[6, i] = true;
            matrix[6, i] = i % 2 == 0;
            reserved[i, 6] = true;
            matrix[i, 6] = i % 2 == 0;
        }

        // Deterministic fill for non-reserved modules (stable visual QR-like pattern).
        uint state = 0x5A17C931;
        for (var r = 0; r < n; r++)
            for (var c = 0; c < n; c++)
            {
                if (reserved[r, c])
                    continue;
                // An xorshift32 step (shifts 13, 17, 5); its lowest bit decides each free module
                // in row-major order, so every call draws the same image.
                state ^= state << 13;
                state ^= state >> 17;
                state ^= state << 5;
                matrix[r, c] = (state & 1) == 1;
            }

        var pixels = new byte[n * n * 4];
        for (var r = 0; r < n; r++)
            for (var c = 0; c < n; c++)
            {
                // Four bytes per module, row-major: row 1, column 2 starts at (25 + 2) * 4 = 108;
                // the stride passed below is 25 * 4 = 100 bytes.
                var idx = (r * n + c) * 4;
                var dark = matrix[r, c];
                // BGRA: blue modules on white.
                pixels[idx + 0] = dark ? (byte)215 : (byte)255;
                pixels[idx + 1] = dark ? (byte)120 : (byte)255;
                pixels[idx + 2] = dark ? (byte)0 : (byte)255;
                pixels[idx + 3] = 255;
            }

        var bmp = BitmapSource.Create(
            n,
            n,
            96,
            96,
            PixelFormats.Bgra32,
            null,
            pixels,
            n * 4);
        // Freezing makes the bitmap immutable and usable from any thread.
        bmp.Freeze();
        return bmp;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
        }
    }

    private void Window_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Close();
}
