/*
 * Builds the list of optimization presets, filters it by search text and availability, and applies
 * a chosen preset. Rebuild turns each catalog preset into a PresetItem row. Rows hand their
 * PresetItem to the click handlers through the button's Tag. Applying re-checks availability, asks
 * for confirmation, and optionally takes a settings snapshot. It then runs every step through a
 * shared progress window against one loaded AppSettings instance and saves it afterwards.
 * PresetItem supplies the bound text, risk brushes and a collapsible step list, and notifies the
 * UI only when that list is toggled.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Common;
using IxleRen.Services;
using IxleRen.Windows;
using Media = System.Windows.Media;

namespace IxleRen.Pages;

/// <summary>
/// Готовые пресеты оптимизации: полный список, фильтр по поиску, проверка доступности на системе,
/// перед подтверждением показывается, что именно изменится, — шаги выполняются под общим окном прогресса.
/// </summary>
public partial class PresetsPage : Page
{
    /// <summary>
    /// Preset id passed in by the caller; Rebuild compares it case-insensitively to mark at most
    /// the matching rows as highlighted.
    /// </summary>
    private readonly string? _highlightId;
    /// <summary>
    /// Replaced with a new list on every Rebuild rather than mutated, so ItemsSource always
    /// receives a fresh collection.
    /// </summary>
    private List<PresetItem> _items = new();

    /// <summary>
    /// A null id highlights nothing, because string.Equals with one null and one non-null argument
    /// is false.
    /// </summary>
    public PresetsPage() : this(null) { }

    public PresetsPage(string? highlightPresetId)
    {
        InitializeComponent();
        _highlightId = highlightPresetId;

        SystemInfoText.Text = LocalizationService.TF("{0} · пресеты подбираются под вашу сборку, недоступные шаги пропускаются.", WindowsVersionService.DescribeSystem());
        FooterHintText.Text = LocalizationService.T("Снимок настроек создаётся до изменений: вернуть всё назад можно в разделе «Система и восстановление».");

        SnapshotToggle.IsChecked = true;
        AvailableOnlyToggle.IsChecked = false;

        // Runs after both toggles are set so the first list reflects their initial values.
        Rebuild();
    }

    private void Rebuild()
    {
        // Null text becomes empty, and an empty filter skips text matching entirely.
        var filter = FilterBox.Text?.Trim() ?? string.Empty;
        var onlyAvailable = AvailableOnlyToggle.IsChecked == true;

        _items = new List<PresetItem>();
        foreach (var preset in PresetCatalog.All)
        {
            // Availability is evaluated for every preset on every rebuild, but only drops the row
            // when the "available only" toggle is on.
            var availability = PresetCatalog.CheckAvailability(preset);
            if (onlyAvailable && !availability.IsAvailable) continue;
            if (filter.Length > 0 && !Matches(preset, filter)) continue;
            _items.Add(new PresetItem(preset, availability,
                string.Equals(preset.Id, _highlightId, System.StringComparison.OrdinalIgnoreCase)));
        }

        PresetList.ItemsSource = _items;
        // The empty-state text appears whenever nothing survives the filters, for example a query
        // that matches no preset.
        EmptyText.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Compares shown rows with the full catalog size, so with 3 matches out of 12 presets it
        // reads "3 из 12".
        CountText.Text = LocalizationService.TF("Показано пресетов: {0} из {1}.", _items.Count, PresetCatalog.All.Count);
    }

    private static bool Matches(PresetDefinition preset, string query)
    {
        // Joins both the raw and localized forms of title, category and description plus keywords,
        // so a query in either language can match.
        var haystack = string.Join(' ',
            preset.Title, LocalizationService.T(preset.Title),
            preset.Category, LocalizationService.T(preset.Category),
            preset.Description, LocalizationService.T(preset.Description),
            preset.Keywords).ToLowerInvariant();
        // Splits on spaces, commas and semicolons. A query of "," yields no tokens, and All over
        // an empty set returns true, so every preset matches.
        var tokens = query.ToLowerInvariant().Split(new[] { ' ', ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries);
        // Every token must be a substring (AND logic): "сеть игры" matches only presets whose text
        // contains both words.
        return tokens.All(token => haystack.Contains(token, System.StringComparison.Ordinal));
    }

    private void FilterBox_TextChanged(object sender, TextChangedEventArgs e) => Rebuild();

    private void Filter_Toggled(object sender, RoutedEventArgs e) => Rebuild();

    private void ToggleSteps_Click(object sender, RoutedEventArgs e)
    {
        // Buttons inside a row carry that row's PresetItem in Tag; any other sender is ignored.
        if (sender is FrameworkElement fe && fe.Tag is PresetItem item) item.ToggleSteps();
    }

    private async void ApplyPreset_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not PresetItem item) return;
        await ApplyPresetAsync(item);
    }

    private async System.Threading.Tasks.Task ApplyPresetAsync(PresetItem item)
    {
        var preset = item.Preset;
        // Availability is re-checked at click time instead of trusting item.Availability, which
        // was captured at the last Rebuild.
        var availability = PresetCatalog.CheckAvailability(preset);
        if (!availability.IsAvailable)
        {
            await Dialogs.ShowInfoAsync(LocalizationService.T("Пресет недоступен"), availability.Reason);
            return;
        }

        // Steps are fetched again here; with zero steps the user is told so and nothing changes.
        var steps = PresetCatalog.StepsFor(preset);
        if (steps.Count == 0)
        {
            await Dialogs.ShowInfoAsync(LocalizationService.T("Нет доступных шагов"), LocalizationService.TF("Для пресета «{0}» на этой системе нет доступных шагов.", LocalizationService.T(preset.Title)));
            return;
        }

        // Read once, before the confirmation, so the message text and the actual snapshot
        // behaviour agree.
        var doSnapshot = SnapshotToggle.IsChecked == true;
        var message = LocalizationService.TF("Применить пресет «{0}»? Шагов к выполнению: {1}.", LocalizationService.T(preset.Title), steps.Count)
                      + System.Environment.NewLine + System.Environment.NewLine
                      + LocalizationService.T(preset.Description)
                      + System.Environment.NewLine + System.Environment.NewLine
                      + (doSnapshot ? LocalizationService.T("Перед изменениями будет создан снимок настроек: откатить всё можно в разделе «Система и восстановление».") : LocalizationService.T("Снимок настроек создаваться не будет — откатить изменения будет сложнее."));
        // Declining returns before any snapshot or system change is made.
        if (!await Dialogs.ShowConfirmAsync(LocalizationService.T("Применение пресета"), message)) return;

        if (doSnapshot)
        {
            // Without the promised snapshot the preset is not applied.
            try { await TweakBackupService.CreateAsync(); }
            catch (System.Exception ex)
            {
                // The exception message is shown as is, and no step runs.
                await Dialogs.ShowErrorAsync(LocalizationService.T("Ошибка"), ex.Message);
                return;
            }
        }

        // One settings instance is shared by every step's closure and saved once at the end.
        var settings = AppSettings.Load();
        // Each step becomes a label plus a deferred delegate; step.Apply is not called until the
        // progress window runs it.
        var actions = steps
            .Select(step => ((string Label, System.Func<System.Threading.Tasks.Task> Run))(LocalizationService.T(step.Label), () => step.Apply(settings)))
            .ToList();

        var (completed, failure) = await ProgressWindow.RunAsync(Window.GetWindow(this), LocalizationService.TF("Пресет: {0}", LocalizationService.T(preset.Title)), actions);
        // Saved even when the run did not complete, so settings changed by steps before a failure
        // are kept.
        settings.Save();

        if (completed)
        {
            await Dialogs.ShowInfoAsync(LocalizationService.T("Пресет применён"), LocalizationService.TF("Пресет «{0}» применён. Выполнено шагов: {1}.", LocalizationService.T(preset.Title), steps.Count));
        }
        else if (!string.IsNullOrWhiteSpace(failure))
        {
            await Dialogs.ShowErrorAsync(LocalizationService.T("Ошибка применения"), failure);
        }
    }
}

/// <summary>Строка списка пресетов: данные пресета, бейджи уровня риска и доступности, видимый список шагов.</summary>
public sealed class PresetItem : INotifyPropertyChanged
{
    /// <summary>
    /// Brushes are created and frozen once and shared by every row.
    /// </summary>
    private static readonly Media.Brush SafeBackground = Frozen("#2E63D6A0");
    private static readonly Media.Brush SafeForeground = Frozen("#7BDCB0");
    private static readonly Media.Brush ModerateBackground = Frozen("#2EE3A94A");
    private static readonly Media.Brush ModerateForeground = Frozen("#E9B463");
    private static readonly Media.Brush AggressiveBackground = Frozen("#2EE86A6A");
    private static readonly Media.Brush AggressiveForeground = Frozen("#F08A8A");

    /// <summary>
    /// Starts false, so each row's step list is collapsed until toggled.
    /// </summary>
    private bool _stepsVisible;

    public PresetItem(PresetDefinition preset, WindowsVersionService.Availability availability, bool highlighted)
    {
        Preset = preset;
        Availability = availability;
        IsHighlighted = highlighted;
        // StepCount and Steps capture the catalog's steps at construction; CanApply and the button
        // text rely on this snapshot.
        var steps = PresetCatalog.StepsFor(preset);
        StepCount = steps.Count;
        Steps = steps.Select(step => LocalizationService.T(step.Label)).ToList();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public PresetDefinition Preset { get; }
    public WindowsVersionService.Availability Availability { get; }
    public bool IsHighlighted { get; }
    public int StepCount { get; }
    public IReadOnlyList<string> Steps { get; }

    public SymbolRegular IconSymbol => IconHelper.Parse(Preset.Icon);
    public string Title => LocalizationService.T(Preset.Title);
    public string Category => LocalizationService.T(Preset.Category);
    public string Description => LocalizationService.T(Preset.Description);

    public string RiskText => PresetCatalog.RiskLabel(Preset.Risk);
    public Media.Brush RiskBackground => RiskBrush(Preset.Risk, background: true);
    public Media.Brush RiskForeground => RiskBrush(Preset.Risk, background: false);

    /// <summary>
    /// Both conditions are required: an available preset with no steps still cannot be applied.
    /// </summary>
    public bool CanApply => Availability.IsAvailable && StepCount > 0;
    public Visibility UnavailableVisibility => Availability.IsAvailable ? Visibility.Collapsed : Visibility.Visible;
    public string AvailabilityText => Availability.IsAvailable ? string.Empty : Availability.Reason;

    public Visibility HighlightVisibility => IsHighlighted ? Visibility.Visible : Visibility.Collapsed;
    public string HighlightText => IsHighlighted ? LocalizationService.T("Пресет открыт из результатов поиска (Ctrl+K).") : string.Empty;

    public Visibility StepsVisibility => _stepsVisible ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// With 4 steps and the list hidden this reads "Что изменится (4)".
    /// </summary>
    public string StepsButtonText => _stepsVisible ? LocalizationService.T("Скрыть список шагов") : LocalizationService.TF("Что изменится ({0})", StepCount);

    /// <summary>
    /// Only StepsVisibility and StepsButtonText depend on mutable state, so these two are the only
    /// properties that raise change notifications.
    /// </summary>
    public void ToggleSteps()
    {
        _stepsVisible = !_stepsVisible;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StepsVisibility)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StepsButtonText)));
    }

    /// <summary>
    /// Any risk other than Moderate or Aggressive falls back to the Safe brushes.
    /// </summary>
    private static Media.Brush RiskBrush(PresetRisk risk, bool background) => risk switch
    {
        PresetRisk.Moderate => background ? ModerateBackground : ModerateForeground,
        PresetRisk.Aggressive => background ? AggressiveBackground : AggressiveForeground,
        _ => background ? SafeBackground : SafeForeground,
    };

    private static Media.Brush Frozen(string hex)
    {
        var brush = new Media.SolidColorBrush((Media.Color)Media.ColorConverter.ConvertFromString(hex));
        // Freezing makes the shared brush immutable, which lets one instance serve all rows and
        // threads.
        brush.Freeze();
        return brush;
    }
}
