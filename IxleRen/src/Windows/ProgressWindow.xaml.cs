using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using IxleRen.Services;

namespace IxleRen.Windows
{
    /// <summary>Окно с ОДНИМ заголовком и прогресс-баром для многошаговых операций.</summary>
    public partial class ProgressWindow : Window
    {
        // DWMWA_USE_IMMERSIVE_DARK_MODE: 20 (Win 10 1809+ / Win 11), 19 — для старых сборок.
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE_OLD = 19;
        /// <summary>
        /// Both attribute ids are written in SetDarkTitleBar, so each Windows build picks up the
        /// one it knows.
        /// </summary>
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        /// <summary>
        /// Cancelled only by the Cancel button. The token goes to work passed to
        /// RunIndeterminateAsync, but not to RunAsync steps.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        private bool _isClosed;

        public bool IsClosed => _isClosed;

        /// <summary>True, если все шаги прошли без ошибки и без ручной отмены.</summary>
        public bool ResultOk { get; private set; }

        /// <summary>Сообщение об ошибке (если ResultOk == false и операция была запущена).</summary>
        public string ResultError { get; private set; }

        /// <summary>Пользователь нажал «Отмена» и операция была прервана.</summary>
        public bool WasCancelled { get; private set; }

        /// <summary>Токен отмены, срабатывающий по кнопке «Отмена».</summary>
        public CancellationToken CancellationToken => _cts.Token;

        public ProgressWindow(string title)
        {
            InitializeComponent();
            TitleText.Text = title;
            PercentText.Text = "0%";
            StepText.Text = "";
            // After close, Report, SetProgress, SetIndeterminate and EnableCancel do nothing, so a
            // worker that keeps reporting does not touch a dead window.
            Closed += (_, _) => _isClosed = true;
            SourceInitialized += (_, _) => SetDarkTitleBar();
            UiAnimation.PrepareWindowOpen(this);
            Loaded += (_, _) => UiAnimation.AnimateWindowOpen(this);
        }

        /// <summary>Перерисовывает прогресс: currentIndex из total шагов + опциональная подпись (безопасно из любого потока).</summary>
        public void Report(int currentIndex, int total, string label = null)
        {
            // Percent is the number of finished steps out of total. Step 2 of 5 gives
            // round(2/5*100) = 40, and total <= 0 gives 100. RunStepsAsync reports index i before
            // step i runs, so the first step shows 0%.
            int pct = total <= 0 ? 100 : (int)Math.Round(currentIndex / (double)total * 100);
            Apply(pct, label);
        }

        public void SetProgress(int percent, string label = null)
        {
            // Out-of-range input is clamped: -5 becomes 0 and 250 becomes 100.
            Apply(Math.Clamp(percent, 0, 100), label);
        }

        public void SetIndeterminate(bool indeterminate, string label = null)
        {
            if (_isClosed) return;
            // Dispatcher.Invoke is synchronous, so a background caller waits until the UI has
            // applied the change.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => SetIndeterminate(indeterminate, label));
                return;
            }

            Progress.IsIndeterminate = indeterminate;
            PercentText.Visibility = indeterminate ? Visibility.Collapsed : Visibility.Visible;
            // A blank label keeps whatever step text is already shown.
            if (!string.IsNullOrWhiteSpace(label))
            {
                StepText.Text = label;
                StepText.Visibility = Visibility.Visible;
            }
        }

        public void EnableCancel()
        {
            if (_isClosed) return;
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(EnableCancel);
                return;
            }

            CancelButton.Visibility = Visibility.Visible;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set before cancelling so step loops that check WasCancelled stop even if
            // nothing observes the token.
            WasCancelled = true;
            // Cancel can rethrow exceptions from registered callbacks. Ignoring them lets the
            // button still disable and show the stopping text.
            try { _cts.Cancel(); } catch { }
            CancelButton.IsEnabled = false;
            StepText.Text = LocalizationService.T("Остановка…");
            StepText.Visibility = Visibility.Visible;
        }

        private void Apply(int percent, string label)
        {
            if (_isClosed) return;
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => Apply(percent, label));
                return;
            }
            // Any determinate update leaves indeterminate mode and shows the percent again.
            Progress.IsIndeterminate = false;
            PercentText.Visibility = Visibility.Visible;
            Progress.Value = percent;
            PercentText.Text = percent + "%";
            // A blank label clears and hides the step line, unlike SetIndeterminate, which keeps
            // it.
            StepText.Text = string.IsNullOrWhiteSpace(label) ? "" : label;
            StepText.Visibility = string.IsNullOrWhiteSpace(label) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void SetDarkTitleBar()
        {
            try
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                // No handle means no native window yet, so there is nothing to style.
                if (hwnd == IntPtr.Zero) return;
                int useDark = 1;
                foreach (var attr in new[] { DWMWA_USE_IMMERSIVE_DARK_MODE_OLD, DWMWA_USE_IMMERSIVE_DARK_MODE })
                    _ = DwmSetWindowAttribute(hwnd, attr, ref useDark, sizeof(int));
            }
            catch { }
        }

        /// <summary>
        /// Показывает окно прогресса и выполняет список шагов (подпись + асинхронная задача).
        /// Окно закрывается по завершении; ошибки собираются в ResultOk/ResultError.
        /// </summary>
        public static Task<(bool ok, string error)> RunAsync(
            Window owner,
            string title,
            IReadOnlyList<(string label, Func<Task> step)> steps)
        {
            var window = new ProgressWindow(title) { Owner = owner };
            // The step runner is started before ShowDialog but yields first, so it runs on the UI
            // thread inside the dialog's message loop, after the window is shown. Close in its
            // finally block ends ShowDialog.
            _ = RunStepsAsync(window, steps);
            window.ShowDialog();
            // ShowDialog blocks until the runner has closed the window, so this task is already
            // complete and the results are final.
            return Task.FromResult((window.ResultOk, window.ResultError));
        }

        private static async Task RunStepsAsync(ProgressWindow window, IReadOnlyList<(string label, Func<Task> step)> steps)
        {
            // At least 1, so an empty step list still finishes with Report(1, 1) = 100% and
            // ResultOk = true.
            int total = Math.Max(1, steps.Count);
            try
            {
                // Steps that complete synchronously would otherwise close the window before
                // ShowDialog, which then throws.
                await Task.Yield();
                for (int i = 0; i < steps.Count; i++)
                {
                    // Checked only between steps. A step that is already running is not
                    // interrupted by the flag.
                    if (window.IsClosed || window.WasCancelled) break;
                    window.Report(i, total, steps[i].label);
                    await steps[i].step();
                }
                // A window closed from its title bar stops the steps just like Cancel.
                if (!window.WasCancelled && !window.IsClosed)
                {
                    window.Report(total, total, "");
                    window.ResultOk = true;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation counts as failure with no message, so callers can tell it apart
                // from a real error.
                window.ResultOk = false;
                window.ResultError = null;
            }
            catch (Exception ex)
            {
                window.ResultOk = false;
                window.ResultError = ex.Message;
            }
            finally
            {
                // Errors from Close are ignored so the result fields set above stand.
                try { window.Close(); } catch { }
            }
        }

        /// <summary>
        /// Показывает шаговое окно прогресса НЕМОДАЛЬНО.
        /// Вызывающий сам управляет жизнью окна через возвращённый объект.
        /// </summary>
        public static ProgressWindow StartProgress(Window owner, string title)
        {
            var window = new ProgressWindow(title) { Owner = owner };
            // Non-modal: the caller reports progress and must close the window itself.
            window.Show();
            return window;
        }

        /// <summary>
        /// Показывает окно с неопределённым прогрессом и кнопкой «Отмена» и выполняет работу,
        /// которой передаются само окно и токен отмены.
        /// </summary>
        public static Task<(bool ok, string error, bool cancelled)> RunIndeterminateAsync(
            Window owner,
            string title,
            string initialLabel,
            Func<ProgressWindow, CancellationToken, Task> work)
        {
            var window = new ProgressWindow(title) { Owner = owner };
            // Set up before ShowDialog, so the spinner and Cancel button are visible from the
            // first frame.
            window.SetIndeterminate(true, initialLabel);
            window.EnableCancel();
            _ = RunIndeterminateCoreAsync(window, work);
            window.ShowDialog();
            return Task.FromResult((window.ResultOk, window.ResultError, window.WasCancelled));
        }

        private static async Task RunIndeterminateCoreAsync(ProgressWindow window, Func<ProgressWindow, CancellationToken, Task> work)
        {
            try
            {
                // As in RunStepsAsync, the work starts inside ShowDialog.
                await Task.Yield();
                await work(window, window.CancellationToken);
                // Work that returns normally after Cancel was pressed still yields ok = false. The
                // caller sees cancelled = true.
                if (!window.WasCancelled)
                {
                    window.ResultOk = true;
                }
            }
            catch (OperationCanceledException)
            {
                window.ResultOk = false;
                window.ResultError = null;
            }
            catch (Exception ex)
            {
                window.ResultOk = false;
                window.ResultError = ex.Message;
            }
            finally
            {
                try { window.Close(); } catch { }
            }
        }
    }
}
