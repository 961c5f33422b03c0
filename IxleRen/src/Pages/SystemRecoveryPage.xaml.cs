/*
 * Code-behind for a WPF page that reads and changes recovery and storage settings: a battery
 * report, restore points, CompactOS, hibernation, the pagefile, the update cache, system
 * diagnostics, driver problems, tweak snapshots and folder sizes. Each handler calls a static
 * service, often inside a ProgressWindow, and then rebuilds part of the page from the result.
 * Three fields carry state between handlers. _lastBatteryHtmlPath links report generation to the
 * open button. _storageInit tells the toggle handler when a change comes from code rather than the
 * user. _diskAnalyzeCts lets a new analysis or the cancel button stop the previous run. The
 * restore point and snapshot lists are built in code, and each button's Tag holds the identifier
 * that its click handler reads back.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using IxleRen.Services;
using IxleRen.Windows;
using Wpf.Ui.Common;
using Wpf.Ui.Controls;

namespace IxleRen.Pages;

public partial class SystemRecoveryPage : Page
{
    /// <summary>
    /// Named controls exist only after InitializeComponent, so every other step here comes after
    /// it. Restore points are read in Loaded because a constructor cannot await. Loaded can fire
    /// again whenever the page re-enters the visual tree, and the list is re-read each time.
    /// </summary>
    public SystemRecoveryPage()
    {
        InitializeComponent();
        TelemetryFrame.Navigate(new TelemetryPage());
        AnalyzePathBox.Text = "C:\\";
        RefreshBackupList();
        // IsLoaded is still false at this point, so the hibernation toggle handler ignores the
        // IsChecked value set during this first fill.
        InitializeStorageAndPowerControls();
        Loaded += async (_, _) => await LoadRestorePointsAsync();
    }

    /// <summary>
    /// Forwards wheel input over the embedded telemetry frame to the outer scroll viewer, one line
    /// per event whatever the Delta size. Marking the event handled stops the frame from consuming
    /// it. A Delta of zero falls to LineDown.
    /// </summary>
    private void TelemetryFrame_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (RootScroll is null) return;
        if (e.Delta > 0) RootScroll.LineUp(); else RootScroll.LineDown();
        e.Handled = true;
    }

    /// <summary>
    /// Empty until a report has been generated. OpenBatteryHtml_Click ignores a blank value.
    /// </summary>
    private string _lastBatteryHtmlPath = "";

    /// <summary>
    /// Shows a progress text, awaits the service, records the HTML path, and fills the summary in
    /// one of two shapes: name and status only when no battery is reported, or the full capacity
    /// and health breakdown. On failure the exception message replaces the summary. The button
    /// visibility and the stored path keep whatever the previous run left.
    /// </summary>
    private async void GenerateBatteryReport_Click(object sender, RoutedEventArgs e)
    {
        BatterySummaryText.Text = LocalizationService.T("Подготовка отчёта о состоянии батареи…");
        try
        {
            var report = await BatteryReportService.GenerateAndParseAsync();
            _lastBatteryHtmlPath = report.HtmlReportPath;
            // The open button is shown only if the report file is actually on disk, even when
            // parsing produced no battery data.
            OpenBatteryHtmlBtn.Visibility = File.Exists(report.HtmlReportPath) ? Visibility.Visible : Visibility.Collapsed;
            if (!report.HasBattery)
            {
                BatterySummaryText.Text = LocalizationService.TF("Статус: {0} · {1}. Полный отчёт энергопитания доступен по кнопке «Открыть подробный отчёт».", report.Name, report.StatusText);
                return;
            }

            // Optional values fall back to a localized not-available text. A CycleCount of 312
            // shows as "312", and null shows the placeholder.
            var cycle = report.CycleCount.HasValue ? report.CycleCount.Value.ToString() : LocalizationService.T("н/д");
            var charge = report.ChargePercent.HasValue ? $"{report.ChargePercent.Value}%" : LocalizationService.T("н/д");
            // The template asks for whole numbers with group separators for the capacities and at
            // most one decimal for the percentages. A HealthPercent of 87.46 prints as 87.5.
            BatterySummaryText.Text = LocalizationService.TF("Модель: {0} ({1}, {2})\nЗаводская ёмкость: {3:N0} мВт·ч · Текущая полная ёмкость: {4:N0} мВт·ч\nЗдоровье батареи: {5:0.#}% · Износ аккумулятора: {6:0.#}% · Циклов: {7} · Заряд: {8} ({9})",
                report.Name, report.Manufacturer, report.Chemistry,
                report.DesignCapacityMwh, report.FullChargeCapacityMwh,
                report.HealthPercent, report.WearPercent,
                cycle, charge, report.StatusText);
        }
        catch (Exception ex)
        {
            BatterySummaryText.Text = ex.Message;
        }
    }

    private void OpenBatteryHtml_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(_lastBatteryHtmlPath))
            BatteryReportService.OpenHtmlReport(_lastBatteryHtmlPath);
    }

    /// <summary>
    /// UseShellExecute lets the shell resolve the bare program name, which opens the system
    /// protection dialog.
    /// </summary>
    private void OpenSysRestore_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo("SystemPropertiesProtection") { UseShellExecute = true });
    }

    /// <summary>
    /// The service returns false instead of throwing when Windows declines. Throwing turns that
    /// into an error text that ProgressWindow hands back in error.
    /// </summary>
    private async void CreateRestorePoint_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        var description = LocalizationService.T("Точка восстановления G-Score");
        var (ok, error, _) = await ProgressWindow.RunIndeterminateAsync(owner, LocalizationService.T("Создание точки восстановления"),
            LocalizationService.T("Windows сохраняет состояние системы… это может занять до минуты."), async (window, token) =>
            {
                if (!await DiagnosticsService.CreateRestorePointAsync(description))
                {
                    throw new Exception(LocalizationService.T("Windows не создала точку восстановления. Проверьте, включена ли защита системы и есть ли свободное место на диске C:."));
                }
            });
        // The list is reloaded whether creation succeeded or not, and before any dialog, so it is
        // current when the user reads the message.
        await LoadRestorePointsAsync();
        // When ok is false and error is null, nothing is shown.
        if (ok)
        {
            await Dialogs.ShowInfoAsync("Готово", "Точка восстановления создана.");
        }
        else if (error is not null)
        {
            await Dialogs.ShowErrorAsync("Ошибка", error);
        }
    }

    /// <summary>
    /// Runs compact.exe with /compactos:always in an indeterminate progress window. Each output
    /// line replaces the window's status text as it arrives, and the window's token is passed down
    /// to the process runner.
    /// </summary>
    private async void Compact_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        var (ok, error, _) = await ProgressWindow.RunIndeterminateAsync(owner, LocalizationService.T("Сжатие системы (CompactOS)"),
            LocalizationService.T("Сжатие системного раздела… это может занять несколько минут."), async (window, token) =>
            {
                var (code, output, err) = await CommandRunner.RunProcessAsync("compact.exe", "/compactos:always", line => window.SetIndeterminate(true, line), token);
                // A non-zero exit code becomes an exception. Its message is stderr followed
                // directly by stdout, with no separator, or stdout alone when stderr is blank.
                if (code != 0)
                {
                    throw new Exception(string.IsNullOrWhiteSpace(err) ? output : err + output);
                }
            });
        if (ok)
        {
            await Dialogs.ShowInfoAsync("Готово", "Команда сжатия выполнена.");
        }
        else if (error is not null)
        {
            await Dialogs.ShowErrorAsync("Ошибка", error);
        }
    }

    // MARK: - Storage & Power

    private bool _storageInit;

    /// <summary>
    /// Reads hibernation and pagefile status and pushes it into the controls. It runs from the
    /// constructor and again after every change on this part of the page. _storageInit is raised
    /// for the whole fill so that handlers reacting to code-set values can skip them. The finally
    /// block lowers it even when a status read throws, and that exception then reaches the caller.
    /// </summary>
    private void InitializeStorageAndPowerControls()
    {
        _storageInit = true;
        try
        {
            var hb = SystemStorageTweaksService.GetHibernationStatus();
            HibernationToggle.IsChecked = hb.Enabled;
            HibernationStatusText.Text = hb.Enabled
                ? LocalizationService.TF("Гибернация включена (занимает на диске {0:0.##} ГБ). Отключение освободит место на SSD.", hb.SizeGb)
                : LocalizationService.T("Гибернация отключена, место на системном диске свободно.");

            var pf = SystemStorageTweaksService.GetPagefileStatus();
            // The combo is rebuilt on every call, so repeated refreshes never accumulate duplicate
            // entries.
            PagefileModeCombo.Items.Clear();
            var modes = new[]
            {
                new PagefileModeItem(SystemStorageTweaksService.PagefileMode.SystemManaged, LocalizationService.T("По выбору системы (Рекомендуется)")),
                new PagefileModeItem(SystemStorageTweaksService.PagefileMode.Custom, LocalizationService.T("Задать свой размер (МБ)")),
                new PagefileModeItem(SystemStorageTweaksService.PagefileMode.Disabled, LocalizationService.T("Без файла подкачки")),
            };
            foreach (var m in modes) PagefileModeCombo.Items.Add(m);
            // A reported mode that matches none of the three entries falls back to the first,
            // SystemManaged.
            PagefileModeCombo.SelectedItem = modes.FirstOrDefault(m => m.Mode == pf.Mode) ?? modes[0];
            PagefileMinBox.Text = pf.InitialMb.ToString();
            PagefileMaxBox.Text = pf.MaximumMb.ToString();
            // The custom size panel is set directly from the reported mode instead of relying on
            // the SelectionChanged handler.
            PagefileCustomPanel.Visibility = pf.Mode == SystemStorageTweaksService.PagefileMode.Custom ? Visibility.Visible : Visibility.Collapsed;
            PagefileStatusText.Text = LocalizationService.TF("Текущий размер файла подкачки на диске: {0:0.##} ГБ.", pf.CurrentFileSizeGb);

            // The update cache size is computed on the thread pool and posted back through the
            // Dispatcher. The call does not wait, so the text updates after this method and its
            // finally block have finished.
            _ = Task.Run(() =>
            {
                var mb = SystemStorageTweaksService.GetUpdateCacheSizeMb();
                Dispatcher.BeginInvoke(() => UpdateCacheSizeText.Text = LocalizationService.TF("Размер кэша загруженных обновлений Windows: {0:0.#} МБ.", mb));
            });
        }
        finally
        {
            _storageInit = false;
        }
    }

    /// <summary>
    /// Pairs a pagefile mode with its display label. The ComboBox shows the label because ToString
    /// returns it.
    /// </summary>
    private sealed record PagefileModeItem(SystemStorageTweaksService.PagefileMode Mode, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// Nothing runs unless the user confirms. freedMb is written inside the progress lambda and
    /// read after it, and it stays 0 if the cleanup fails.
    /// </summary>
    private async void CleanWinSxS_Click(object sender, RoutedEventArgs e)
    {
        if (!await Dialogs.ShowConfirmAsync(LocalizationService.T("Очистка кэша обновлений Windows"),
            LocalizationService.T("Удалить скачанные пакеты обновлений и очистить устаревшие копии компонентов системы?\n\nОперация полностью безопасна и может занять несколько минут.")))
        {
            return;
        }
        var owner = Window.GetWindow(this);
        double freedMb = 0;
        var (ok, error, _) = await ProgressWindow.RunIndeterminateAsync(owner, LocalizationService.T("Очистка кэша обновлений"),
            LocalizationService.T("Идёт очистка устаревших пакетов обновлений…"), async (window, token) =>
            {
                freedMb = await SystemStorageTweaksService.CleanWinSxSAndUpdateCacheAsync(line => window.SetIndeterminate(true, line), token);
            });
        // Refreshed whether or not the cleanup succeeded, so the cache size and other readings
        // match the disk afterwards.
        InitializeStorageAndPowerControls();
        if (ok)
        {
            await Dialogs.ShowInfoAsync(LocalizationService.T("Готово"),
                LocalizationService.TF("Очистка кэша обновлений завершена.\nОсвобождено места на системном диске: {0:0.#} МБ.", freedMb));
        }
        else if (error is not null)
        {
            await Dialogs.ShowErrorAsync(LocalizationService.T("Ошибка"), error);
        }
    }

    /// <summary>
    /// Reacts only to user changes after load; programmatic changes made while _storageInit is set
    /// are ignored. On success the controls are re-read from the system. On failure the toggle is
    /// put back to its previous position before the error dialog appears.
    /// </summary>
    private async void HibernationToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _storageInit) return;
        var enable = HibernationToggle.IsChecked == true;
        try
        {
            var freedGb = await SystemStorageTweaksService.SetHibernationAsync(enable);
            InitializeStorageAndPowerControls();
            if (!enable)
                await Dialogs.ShowInfoAsync(LocalizationService.T("Готово"), LocalizationService.TF("Гибернация отключена, освобождено: {0:0.##} ГБ.", freedGb));
            else
                await Dialogs.ShowInfoAsync(LocalizationService.T("Готово"), LocalizationService.T("Гибернация включена."));
        }
        catch (Exception ex)
        {
            // Raising the flag around the revert stops the revert from re-entering this handler
            // and calling the service a second time.
            _storageInit = true;
            try { HibernationToggle.IsChecked = !enable; }
            finally { _storageInit = false; }
            await Dialogs.ShowErrorAsync(LocalizationService.T("Ошибка"), ex.Message);
        }
    }

    /// <summary>
    /// PagefileCustomPanel is null if this fires while the XAML is still being loaded, so the check
    /// returns early then. A null or unknown selection is treated as SystemManaged and hides the
    /// panel.
    /// </summary>
    private void PagefileModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PagefileCustomPanel is null) return;
        var selected = PagefileModeCombo.SelectedItem as PagefileModeItem;
        PagefileCustomPanel.Visibility = (selected?.Mode ?? SystemStorageTweaksService.PagefileMode.SystemManaged) == SystemStorageTweaksService.PagefileMode.Custom
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Preset buttons carry a Tag of the form min:max. "2048:4096" sets the boxes to 2048 and 4096,
    /// and any other shape is ignored. The values are only checked later, in ApplyPagefile_Click.
    /// </summary>
    private void PagefilePreset_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not string tag) return;
        var values = tag.Split(':');
        if (values.Length == 2)
        {
            PagefileMinBox.Text = values[0];
            PagefileMaxBox.Text = values[1];
        }
    }

    /// <summary>
    /// The 4096/8192 defaults are what the service receives for the SystemManaged and Disabled
    /// modes. For Custom, both values come from the text boxes.
    /// </summary>
    private async void ApplyPagefile_Click(object sender, RoutedEventArgs e)
    {
        if (PagefileModeCombo.SelectedItem is not PagefileModeItem modeItem) return;
        int minMb = 4096;
        int maxMb = 8192;
        if (modeItem.Mode == SystemStorageTweaksService.PagefileMode.Custom)
        {
            // The checks short-circuit, so a bad minimum skips parsing the maximum. The rules are
            // minimum at least 256 and maximum not below the minimum: 512/256 is rejected and
            // 1024/1024 is accepted.
            if (!int.TryParse(PagefileMinBox.Text?.Trim(), out minMb) || !int.TryParse(PagefileMaxBox.Text?.Trim(), out maxMb) || minMb < 256 || maxMb < minMb)
            {
                await Dialogs.ShowErrorAsync(LocalizationService.T("Ошибка"), LocalizationService.T("Укажите корректный размер файла подкачки в МБ (минимум 256 МБ, максимум не меньше исходного)."));
                return;
            }
        }
        try
        {
            await SystemStorageTweaksService.ApplyPagefileAsync(modeItem.Mode, minMb, maxMb);
            InitializeStorageAndPowerControls();
            await Dialogs.ShowInfoAsync(LocalizationService.T("Готово"), LocalizationService.T("Параметры файла подкачки сохранены в реестре. Перезагрузите компьютер для вступления изменений в силу."));
        }
        catch (Exception ex)
        {
            await Dialogs.ShowErrorAsync(LocalizationService.T("Ошибка"), ex.Message);
        }
    }

    /// <summary>
    /// Builds a wrapped, styled text line for the result panels. FindResource throws if the style
    /// key cannot be found.
    /// </summary>
    private TextBlock DiagText(string text)
    {
        return new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2), Style = (Style)FindResource("ItemDescriptionText") };
    }

    /// <summary>
    /// Five checks are passed to ProgressWindow.RunAsync as label and task pairs, in the order
    /// listed. The method groups convert directly to Func&lt;Task&gt;.
    /// </summary>
    private async void RunDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        var stages = new (string, Func<Task>)[]
        {
            (LocalizationService.T("Проверка образа системы (DISM)…"), DiagnosticsService.CheckImageAsync),
            (LocalizationService.T("Проверка диска C: (chkdsk /scan)…"), DiagnosticsService.CheckDiskAsync),
            (LocalizationService.T("Проверка системных файлов (SFC)…"), DiagnosticsService.SfcAsync),
            (LocalizationService.T("Проверка хранилища компонентов…"), DiagnosticsService.ScanSystemFilesAsync),
            (LocalizationService.T("Проверка загрузчика (BCD)…"), DiagnosticsService.CheckBootAsync),
        };
        var (ok, error) = await ProgressWindow.RunAsync(owner, LocalizationService.T("Диагностика системы"), stages);
        if (ok)
        {
            await Dialogs.ShowInfoAsync("Готово", "Диагностика завершена. Windows проверила образ системы, диск, системные файлы и загрузчик и автоматически исправила найденные проблемы. Обычно больше ничего делать не нужно; если система попросит — перезагрузите ПК.");
        }
        else if (error is not null)
        {
            await Dialogs.ShowErrorAsync("Ошибка", error);
        }
    }

    private void SmartDisks_Click(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks here until the disk window closes. Setting the owner keeps the window
        // centred over and above this page's window.
        new DisksWindow { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    /// <summary>
    /// A placeholder is shown, then replaced by problem devices, or a none-found line, followed by
    /// the display drivers. The two queries run one after the other, so a failure in either
    /// discards both and leaves only the error message.
    /// </summary>
    private async void Drivers_Click(object sender, RoutedEventArgs e)
    {
        DriversHost.Children.Clear();
        DriversHost.Children.Add(DiagText(LocalizationService.T("Проверка устройств и драйверов…")));
        try
        {
            var problems = await DiagnosticsService.GetProblemDevicesAsync();
            var drivers = await DiagnosticsService.GetDisplayDriversAsync();
            DriversHost.Children.Clear();
            if (problems.Count == 0)
            {
                DriversHost.Children.Add(DiagText(LocalizationService.T("Проблемных устройств не найдено.")));
            }
            else
            {
                foreach (var d in problems)
                    DriversHost.Children.Add(DiagText(LocalizationService.TF("Ошибка драйвера: {0} ({1}) — код {2}", d.Name, d.DeviceClass, d.ErrorCode)));
            }
            foreach (var v in drivers)
                DriversHost.Children.Add(DiagText(LocalizationService.TF("Видеодрайвер: {0} · версия {1} · {2}", v.Model, v.Version, v.Date)));
        }
        catch (Exception ex)
        {
            DriversHost.Children.Clear();
            DriversHost.Children.Add(DiagText(ex.Message));
        }
    }

    private async void RestorePointList_Click(object sender, RoutedEventArgs e)
    {
        await LoadRestorePointsAsync();
    }

    /// <summary>
    /// Shows a reading status, awaits the points, then builds one two-column row per point: a
    /// star-width text block and an auto-width rollback button. The button's Tag holds the point's
    /// SequenceNumber as an int, and RestorePointApply_Click reads it back.
    /// </summary>
    private async Task LoadRestorePointsAsync()
    {
        RestoreListHost.Children.Clear();
        RestoreStatusText.Text = LocalizationService.T("Чтение точек восстановления…");
        try
        {
            var points = await DiagnosticsService.GetRestorePointsAsync();
            // Clearing again after the await matters when two loads overlap, for example Loaded
            // and a button click. Whichever resumes last removes the other's rows instead of
            // appending to them.
            RestoreListHost.Children.Clear();
            if (points.Count == 0)
            {
                RestoreStatusText.Text = LocalizationService.T("Точек восстановления нет. Включите защиту системы и создайте точку.");
                return;
            }
            RestoreStatusText.Text = LocalizationService.TF("Доступно точек восстановления: {0}.", points.Count);
            foreach (var p in points)
            {
                var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                text.Children.Add(new TextBlock { Text = p.Description, Style = (Style)FindResource("ItemTitleText") });
                text.Children.Add(new TextBlock { Text = p.Created, Style = (Style)FindResource("ItemDescriptionText") });
                Grid.SetColumn(text, 0);
                row.Children.Add(text);
                var rollbackBtn = new Wpf.Ui.Controls.Button { Content = LocalizationService.T("Откатить"), Appearance = ControlAppearance.Secondary, Padding = new Thickness(14, 6, 14, 6), VerticalAlignment = VerticalAlignment.Center, Tag = p.SequenceNumber };
                rollbackBtn.Click += RestorePointApply_Click;
                Grid.SetColumn(rollbackBtn, 1);
                row.Children.Add(rollbackBtn);
                RestoreListHost.Children.Add(row);
            }
        }
        catch (Exception ex)
        {
            // On failure the status text is emptied and the message is shown in the list area.
            RestoreListHost.Children.Clear();
            RestoreStatusText.Text = string.Empty;
            RestoreListHost.Children.Add(DiagText(ex.Message));
        }
    }

    private async void RestorePointApply_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons built by LoadRestorePointsAsync carry an int Tag, and anything else returns
        // early. After confirmation, success shows no dialog here, since the confirmation text
        // tells the user the machine will restart.
        if ((sender as FrameworkElement)?.Tag is not int number) return;
        if (!await Dialogs.ShowConfirmAsync("Откат системы",
            LocalizationService.TF("Восстановить систему к точке №{0}?\n\nКомпьютер будет перезагружен.", number))) return;
        try
        {
            await DiagnosticsService.RestoreToPointAsync(number);
        }
        catch (Exception ex)
        {
            await Dialogs.ShowErrorAsync("Ошибка", ex.Message);
        }
    }

    private async void EnableProtection_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The list is reloaded only after protection is enabled. If enabling throws, the list
            // stays as it was.
            await DiagnosticsService.EnableSystemProtectionAsync();
            await LoadRestorePointsAsync();
            await Dialogs.ShowInfoAsync("Готово", "Защита системы включена для диска C:.");
        }
        catch (Exception ex)
        {
            await Dialogs.ShowErrorAsync("Ошибка", ex.Message);
        }
    }

    // MARK: - Снимки настроек (резервные копии и откат)

    private async void TweakSnapshot_Click(object sender, RoutedEventArgs e)
    {
        // createdName is set inside the progress lambda and read after it. It stays null if the
        // service returns nothing, and the message then shows an empty name. On failure the list
        // is not refreshed.
        var owner = Window.GetWindow(this);
        string? createdName = null;
        var (ok, error, _) = await ProgressWindow.RunIndeterminateAsync(owner, LocalizationService.T("Создание снимка"),
            LocalizationService.T("Сохраняем реестр, службы, задачи, hosts, схему питания и загрузчик…"), async (window, token) =>
            {
                createdName = await TweakBackupService.CreateAsync();
            });
        if (!ok)
        {
            if (error is not null)
            {
                await Dialogs.ShowErrorAsync("Ошибка", error);
            }
            return;
        }
        RefreshBackupList();
        await Dialogs.ShowInfoAsync(LocalizationService.T("Снимок создан"), LocalizationService.TF("Снимок «{0}» сохранён. Теперь можно применять твики.", createdName ?? string.Empty));
    }

    private void TweakSnapshotRefresh_Click(object sender, RoutedEventArgs e)
    {
        RefreshBackupList();
    }

    /// <summary>
    /// Rebuilds the snapshot panel from TweakBackupService.List(), with a placeholder line when the
    /// list is empty. Each row has restore and delete buttons whose Tag is the snapshot name. There
    /// is no try here, so an exception from List reaches the caller, including the constructor.
    /// </summary>
    private void RefreshBackupList()
    {
        BackupHost.Children.Clear();
        var snapshots = TweakBackupService.List();
        if (snapshots.Count == 0)
        {
            BackupHost.Children.Add(DiagText(LocalizationService.T("Снимков пока нет.")));
            return;
        }
        foreach (var s in snapshots)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = s.Name, Style = (Style)FindResource("ItemTitleText") });
            // The creation time uses a day.month.year 24-hour pattern followed by the counts of
            // saved registry keys, services and tasks.
            text.Children.Add(new TextBlock { Text = LocalizationService.TF("{0} · реестр: {1} · службы: {2} · задачи: {3}", s.Created.ToString("dd.MM.yyyy HH:mm"), s.KeyCount, s.ServiceCount, s.TaskCount), Style = (Style)FindResource("ItemDescriptionText") });
            // Each captured component is shown as a localized yes or no.
            text.Children.Add(new TextBlock { Text = LocalizationService.TF("hosts: {0} · схема питания: {1} · загрузчик (BCD): {2}", LocalizationService.T(s.HasHosts ? "да" : "нет"), LocalizationService.T(s.HasPower ? "да" : "нет"), LocalizationService.T(s.HasBcd ? "да" : "нет")), Style = (Style)FindResource("ItemDescriptionText") });
            Grid.SetColumn(text, 0);

            var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var restoreBtn = new Wpf.Ui.Controls.Button { Content = LocalizationService.T("Откатить"), Appearance = ControlAppearance.Primary, Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(0, 0, 8, 0), Tag = s.Name };
            restoreBtn.Click += TweakRestore_Click;
            var deleteBtn = new Wpf.Ui.Controls.Button { Content = LocalizationService.T("Удалить"), Appearance = ControlAppearance.Secondary, Padding = new Thickness(16, 6, 16, 6), Tag = s.Name };
            deleteBtn.Click += TweakDelete_Click;
            actions.Children.Add(restoreBtn);
            actions.Children.Add(deleteBtn);
            Grid.SetColumn(actions, 1);

            row.Children.Add(text);
            row.Children.Add(actions);
            BackupHost.Children.Add(row);
        }
    }

    /// <summary>
    /// The snapshot name comes from the button Tag set in RefreshBackupList. After confirmation,
    /// the counts returned by RestoreAsync are reported. The list is not rebuilt afterwards.
    /// </summary>
    private async void TweakRestore_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not string name) return;
        if (!await Dialogs.ShowConfirmAsync(LocalizationService.T("Откат изменений"), LocalizationService.TF("Вернуть реестр, службы, задачи, hosts, схему питания, загрузчик и настройки к снимку «{0}»? После отката рекомендуется перезагрузить ПК.", name))) return;
        try
        {
            var r = await TweakBackupService.RestoreAsync(name);
            await Dialogs.ShowInfoAsync(LocalizationService.T("Готово"), LocalizationService.TF("Откат выполнен: реестр — {0}, службы — {1}, задачи — {2}, hosts — {3}, схема питания — {4}, загрузчик — {5}. Перезагрузите ПК для полного применения.", r.Keys, r.Services, r.Tasks, LocalizationService.T(r.Hosts ? "да" : "нет"), LocalizationService.T(r.Power ? "да" : "нет"), LocalizationService.T(r.Bcd ? "да" : "нет")));
        }
        catch (Exception ex)
        {
            await Dialogs.ShowErrorAsync("Ошибка", ex.Message);
        }
    }

    /// <summary>
    /// Deletes after confirmation, then rebuilds the list. If Delete throws, the list keeps its old
    /// rows and an error is shown.
    /// </summary>
    private async void TweakDelete_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not string name) return;
        if (!await Dialogs.ShowConfirmAsync(LocalizationService.T("Удаление снимка"), LocalizationService.TF("Удалить снимок «{0}»?", name))) return;
        try
        {
            TweakBackupService.Delete(name);
            RefreshBackupList();
        }
        catch (Exception ex)
        {
            await Dialogs.ShowErrorAsync(LocalizationService.T("Ошибка"), ex.Message);
        }
    }

    // MARK: - Анализ диска

    private CancellationTokenSource? _diskAnalyzeCts;

    /// <summary>
    /// Rejects blank or missing folders before touching any state. Starting a run cancels the
    /// previous one, and token is captured locally so later checks refer to this run's source, not
    /// to whichever source the field holds by then.
    /// </summary>
    private async void Analyze_Click(object sender, RoutedEventArgs e)
    {
        var path = AnalyzePathBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            await Dialogs.ShowErrorAsync("Ошибка", "Укажите существующую папку, например C:\\");
            return;
        }
        _diskAnalyzeCts?.Cancel();
        _diskAnalyzeCts = new CancellationTokenSource();
        var token = _diskAnalyzeCts.Token;

        DiskAnalysisHost.Children.Clear();
        DiskAnalysisHost.Children.Add(DiagText(LocalizationService.T("Подсчёт размеров… это может занять время.")));
        try
        {
            // If the service returns normally after a cancel request, the next line still turns
            // that into cancellation, so stale results are never drawn.
            var items = await DiskAnalyzerService.AnalyzeAsync(path, token);
            token.ThrowIfCancellationRequested();
            DiskAnalysisHost.Children.Clear();
            if (items.Count == 0)
            {
                DiskAnalysisHost.Children.Add(DiagText(LocalizationService.T("Папка пуста или нет доступа.")));
                return;
            }
            // Zero-byte entries are dropped and at most 40 lines are shown, in the order the
            // service returned them.
            foreach (var item in items.Where(i => i.Bytes > 0).Take(40))
            {
                DiskAnalysisHost.Children.Add(DiagText($"{DiskAnalyzerService.FormatSize(item.Bytes)} — {item.Name}"));
            }
        }
        catch (OperationCanceledException)
        {
            // A run replaced by a newer click leaves the panel to that run.
            if (token != _diskAnalyzeCts?.Token) return;
            // Reached when this run is still the current one, as with the cancel button, so the
            // panel reports that the analysis was cancelled.
            DiskAnalysisHost.Children.Clear();
            DiskAnalysisHost.Children.Add(DiagText(LocalizationService.T("Анализ отменён.")));
        }
        catch (Exception ex)
        {
            DiskAnalysisHost.Children.Clear();
            DiskAnalysisHost.Children.Add(DiagText(ex.Message));
        }
    }

    /// <summary>
    /// Cancels the current run, if any. The field is not cleared, so a later Analyze_Click cancels
    /// the same source again without effect. Any exception from Cancel is swallowed.
    /// </summary>
    private void CancelAnalyze_Click(object sender, RoutedEventArgs e)
    {
        try { _diskAnalyzeCts?.Cancel(); } catch { }
    }
}
