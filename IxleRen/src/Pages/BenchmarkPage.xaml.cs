/*
 * Loads up to 20 saved benchmark results through BenchmarkService and treats index 0 as the newest
 * run and index 1 as the one before it. It builds display rows from them for the last-run card,
 * the metric table and the history list. Running a test locks the UI and runs
 * BenchmarkService.RunAsync on a thread-pool task, reporting progress back to the bar. It then
 * saves the result and repaints, so the new run becomes index 0. BenchmarkMetricRow and
 * BenchmarkHistoryRow precompute strings, visibilities and brushes so the XAML only binds ready
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using IxleRen.Services;

namespace IxleRen.Pages
{
    // Performance score page.
    //
    // Measures the PC's CPU, memory, disk and Windows boot time, then collapses that
    // into one G-Score number with a comparison against the previous run. Results are
    // kept on disk so the user can compare runs, and can share the run as a card.
    public partial class BenchmarkPage
    {
        /// <summary>
        /// Re-entry guard for RunBenchmark_Click. It is set before the first await and cleared only
        /// in its finally block, so a second click during a run returns at once.
        /// </summary>
        private bool _running;

        public BenchmarkPage()
        {
            InitializeComponent();
            HeaderText.Text = LocalizationService.TF(
                "{0} · тест занимает около минуты, запускайте его без тяжёлых задач в фоне.",
                WindowsVersionService.DescribeSystem());
            RunHintText.Text = LocalizationService.T("Замеряем процессор, память, диск и время последней загрузки Windows. Результат сохраняется на диск, поэтому прогоны можно сравнивать между собой.");
            FooterText.Text = LocalizationService.TF("Результаты лежат в папке {0}", BenchmarkService.ResultsFolder);
            // Runs after InitializeComponent because RefreshResults writes to named controls that
            // only exist once the XAML is loaded.
            RefreshResults();
        }

        // Pull the saved history and repaint the "last run" card, the metric table and
        // the history list. The delta column is empty until at least two runs exist.
        private void RefreshResults()
        {
            // The rest of the method relies on index 0 being the newest run and index 1 the
            // previous run.
            IReadOnlyList<BenchmarkResult> history = BenchmarkService.LoadHistory(20);
            var last = history.Count > 0 ? history[0] : null;
            var previous = history.Count > 1 ? history[1] : null;

            LastPanel.Visibility = last == null ? Visibility.Collapsed : Visibility.Visible;
            NoLastText.Visibility = last == null ? Visibility.Visible : Visibility.Collapsed;
            NoHistoryText.Visibility = history.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // With no runs the texts below are left untouched; the panel is collapsed, so stale
            // values stay hidden.
            if (last != null)
            {
                // Math.Round uses banker's rounding by default, so an index of 1234.5 shows as
                // "1234" and 1234.6 as "1235".
                LastIndexText.Text = Math.Round(last.Index).ToString("0");
                LastMetaText.Text = LocalizationService.TF("{0} · {1} · ядер: {2}", last.Created.ToString("d MMMM yyyy, HH:mm"), last.CpuName, last.LogicalCores);
                LastDeltaText.Text = BuildIndexDelta(last, previous);
            }

            // A null source clears the table when there is no run to show.
            MetricList.ItemsSource = last == null ? null : BuildMetrics(last, previous);
            // Only the row at index 0 gets the latest badge.
            HistoryList.ItemsSource = history
                .Select((result, index) => new BenchmarkHistoryRow(result, index == 0))
                .ToList();
        }

        // "На N ед. выше/ниже прошлого прогона." or a first-run / tied-run fallback.
        private static string BuildIndexDelta(BenchmarkResult last, BenchmarkResult? previous)
        {
            if (previous == null)
            {
                return LocalizationService.T("Это первый прогон — сравнить пока не с чем.");
            }

            double delta = last.Index - previous.Index;
            // Any change under one unit in either direction counts as a tie; for example, 812.4
            // against 811.7 gives 0.7, so the tie message is shown.
            if (Math.Abs(delta) < 1)
            {
                return LocalizationService.T("Индекс совпал с прошлым прогоном.");
            }

            // The magnitude is always passed as a positive number, with direction carried by the
            // wording; for example, 800 against 830 gives −30, which is shown as 30 lower.
            return delta > 0
                ? LocalizationService.TF("На {0} ед. выше прошлого прогона.", Math.Round(delta, 0))
                : LocalizationService.TF("На {0} ед. ниже прошлого прогона.", Math.Round(-delta, 0));
        }

        // Per-metric rows with the value formatted in its own unit and a signed delta.
        // A positive delta for a lower-is-better metric (e.g. boot time) is still a
        // change the user can read — the tone flips in the row, this keeps the raw sign.
        private static List<BenchmarkMetricRow> BuildMetrics(BenchmarkResult last, BenchmarkResult? previous)
        {
            var rows = new List<BenchmarkMetricRow>();
            IReadOnlyList<BenchmarkMetric> current = last.Metrics;
            IReadOnlyList<BenchmarkMetric>? before = previous?.Metrics;

            for (int i = 0; i < current.Count; i++)
            {
                BenchmarkMetric metric = current[i];
                double? delta = null;
                // Metrics are paired by position, not by title, so runs must store them in the
                // same order. A metric with no counterpart gets no delta, and so does a pair where
                // both values are zero or below, since both rows read as no data.
                if (before != null && i < before.Count && (before[i].Value > 0 || metric.Value > 0))
                {
                    // Rounding happens here, before the row's 0.05 check. For example, 12.34 −
                    // 12.31 rounds to 0, which the row hides as no change.
                    delta = Math.Round(metric.Value - before[i].Value, 1);
                }

                rows.Add(new BenchmarkMetricRow(
                    LocalizationService.T(metric.Title),
                    metric.Value,
                    metric.Unit,
                    metric.LowerIsBetter,
                    delta));
            }

            return rows;
        }

        /// <summary>
        /// Every failure inside the try is caught and shown, and no exception escapes this async
        /// void handler.
        /// </summary>
        private async void RunBenchmark_Click(object sender, RoutedEventArgs e)
        {
            if (_running)
            {
                return;
            }

            _running = true;
            RunButton.IsEnabled = false;
            RunProgress.Value = 0;
            RunProgress.Visibility = Visibility.Visible;
            RunText.Visibility = Visibility.Visible;
            RunText.Text = LocalizationService.T("Подготовка…");

            // Progress<T> captures the UI synchronization context it is created on, so this
            // callback runs on the UI thread even though reports come from the thread-pool task.
            var progress = new Progress<BenchmarkProgress>(value =>
            {
                RunProgress.Value = value.Percent;
                RunText.Text = LocalizationService.TF("{0} {1}%", LocalizationService.T(value.Label), value.Percent);
            });

            try
            {
                // Starting RunAsync inside Task.Run keeps its synchronous work off the UI thread;
                // the async lambda's task is unwrapped, so the await yields the BenchmarkResult.
                BenchmarkResult result = await System.Threading.Tasks.Task.Run(
                    () => BenchmarkService.RunAsync(progress));
                // The result is saved before the refresh so that LoadHistory returns it as index
                // 0. If the run throws, nothing is saved.
                BenchmarkService.Save(result);
                RefreshResults();

                await Dialogs.ShowInfoAsync(
                    "Бенчмарк",
                    LocalizationService.TF("Тест завершён. Индекс G-Score: {0} ед.", Math.Round(result.Index, 0)));
            }
            catch (Exception error)
            {
                // This path catches errors from the run, the save, the refresh and the completion
                // dialog alike, and shows only the message.
                await Dialogs.ShowErrorAsync("Ошибка бенчмарка", error.Message);
            }
            finally
            {
                // Restores the button and hides progress on both the success and failure paths,
                // which makes the page runnable again.
                _running = false;
                RunButton.IsEnabled = true;
                RunProgress.Visibility = Visibility.Collapsed;
                RunText.Visibility = Visibility.Collapsed;
            }
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            BenchmarkService.OpenResultsFolder();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshResults();
        }

        private async void ShareResult_Click(object sender, RoutedEventArgs e)
        {
            // Rereads from disk rather than reusing what the page shows, so the card matches the
            // stored newest and previous runs.
            IReadOnlyList<BenchmarkResult> history = BenchmarkService.LoadHistory(20);
            if (history.Count == 0)
            {
                await Dialogs.ShowInfoAsync(LocalizationService.T("Бенчмарк"), LocalizationService.T("Сначала запустите тест производительности, чтобы поделиться карточкой результата."));
                return;
            }

            try
            {
                BenchmarkResult current = history[0];
                BenchmarkResult? previous = history.Count > 1 ? history[1] : null;
                string cardPath = ShareCardService.CopyBenchmarkCardToClipboard(current, previous);

                await Dialogs.ShowInfoAsync(
                    LocalizationService.T("Карточка скопирована"),
                    LocalizationService.TF("Карточка с индексом G-Score ({0} ед.) скопирована в буфер обмена как картинка (PNG) — можно сразу вставить (Ctrl+V) в Discord или Telegram!\n\nФайл также сохранён:\n{1}", Math.Round(current.Index, 0), cardPath));
            }
            catch (Exception ex)
            {
                await Dialogs.ShowErrorAsync(LocalizationService.T("Ошибка"), ex.Message);
            }
        }
    }

    // One row of the metric table: label, the value formatted in its unit, and a
    // signed change since the previous run, so the XAML only has to render strings
    // and per-row tone brushes.
    public sealed class BenchmarkMetricRow
    {
        public BenchmarkMetricRow(string label, double value, string unit, bool lowerIsBetter, double? delta)
        {
            Label = label;
            // A value of zero or below is treated as missing. With "0.#", 12.34 shows as "12.3"
            // and 12.0 as "12".
            ValueText = value <= 0
                ? LocalizationService.T("нет данных")
                : Math.Round(value, 1).ToString("0.#") + " " + LocalizationService.T(unit);

            DeltaText = string.Empty;
            DeltaVisibility = Visibility.Collapsed;
            DeltaForeground = Brushes.Gray;

            if (!delta.HasValue || Math.Abs(delta.Value) < 0.05)
            {
                return;
            }

            // For example, a lower-is-better boot time with delta −3.2 counts as better, giving
            // "−3.2" plus the unit in the Better brush. The negative sign is a typographic minus
            // character, not a hyphen.
            bool better = lowerIsBetter ? delta.Value < 0 : delta.Value > 0;
            string sign = delta.Value > 0 ? "+" : "−";
            DeltaText = sign + Math.Round(Math.Abs(delta.Value), 1).ToString("0.#") + " " + LocalizationService.T(unit);
            DeltaForeground = better ? Better : Worse;
            DeltaVisibility = Visibility.Visible;
        }

        public string Label { get; }
        public string ValueText { get; }
        public string DeltaText { get; }
        public Visibility DeltaVisibility { get; }
        public Brush DeltaForeground { get; }

        /// <summary>
        /// Both brushes are static and shared by every row. Freeze makes them immutable, which WPF
        /// requires before a Freezable can be used across threads.
        /// </summary>
        private static readonly Brush Better = Frozen("#7BDCB0");
        private static readonly Brush Worse = Frozen("#F08A8A");

        private static Brush Frozen(string hex)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
    }

    // One row of the run history list, newest first, with a badge on the latest run.
    public sealed class BenchmarkHistoryRow
    {
        public BenchmarkHistoryRow(BenchmarkResult result, bool isLatest)
        {
            // The month name and format follow the current culture.
            When = result.Created.ToString("d MMM yyyy, HH:mm");
            IndexText = LocalizationService.TF("{0} ед.", Math.Round(result.Index, 0));
            // CPU scores are rounded to whole numbers and memory throughput to one decimal.
            Summary = LocalizationService.TF("{0} · CPU {1} / {2} MOps/s · RAM {3} ГБ/с", result.OsLabel, Math.Round(result.CpuSingle, 0), Math.Round(result.CpuMulti, 0), Math.Round(result.Memory, 1));
            LatestVisibility = isLatest ? Visibility.Visible : Visibility.Collapsed;
        }

        public string When { get; }
        public string Summary { get; }
        public string IndexText { get; }
        public Visibility LatestVisibility { get; }
    }
}
