namespace IxleRen.Services;

/// <summary>
/// The presets, one for each risk level. Read while TweakCatalog initialises, so nothing here may
/// touch TweakCatalog.
/// </summary>
public static class PresetCatalog
{
    /// <summary>
    /// A step sets its flag on s only after the awaited tweak returns, so a step that throws leaves
    /// its flag unset. Steps taking _ record nothing on s. Synchronous calls are wrapped in
    /// Task.Run so that each Apply returns a Task.
    /// </summary>
    public static IReadOnlyList<PresetDefinition> All { get; } =
    [
        new PresetDefinition
        {
            // There is one preset per PresetRisk value. RiskLabel gives Safe and any unlisted
            // value the same label.
            Id = "gaming-basic", Title = "Базовая игровая настройка", Category = "Игровая оптимизация", Icon = "Games24",
            Risk = PresetRisk.Safe,
            Description = "Приоритет GPU и процессора для игр и без залипания клавиш от Shift. Всё легко вернуть.",
            Keywords = "игры fps gpu приоритет залипание shift sticky keys безопасно",
            Steps =
            [
                new PresetStep { Label = "Приоритет GPU для игр", Apply = async s => { await NetworkLatencyService.SetGpuPriorityAsync(true); s.GpuPriority = true; } },
                new PresetStep { Label = "SystemResponsiveness = 0", Apply = async s => { await NetworkLatencyService.SetSystemResponsivenessAsync(true); s.DisableSystemResponsiveness = true; } },
                new PresetStep { Label = "Отключить залипание клавиш", Apply = _ => Task.Run(() => AccessibilityTweaks.SetStickyKeysDisabled(true)) },
            ],
        },
        new PresetDefinition
        {
            Id = "network-latency", Title = "Низкая сетевая задержка", Category = "Сетевые настройки", Icon = "Globe24",
            Risk = PresetRisk.Moderate,
            Description = "Отключает алгоритм Nagle и задержку подтверждений TCP: меньше пинг в онлайн-играх, чуть больше сетевых пакетов.",
            Keywords = "сеть ping пинг nagle tcpnodelay tcpackfrequency задержка онлайн",
            Steps =
            [
                new PresetStep { Label = "Отключить алгоритм Nagle (TcpNoDelay)", Apply = async s => { await NetworkLatencyService.SetTcpNoDelayAsync(true); s.DisableNagle = true; } },
                new PresetStep { Label = "TcpAckFrequency = 1 (для игр)", Apply = async s => { await NetworkLatencyService.SetTcpAckFrequencyAsync(true); s.TcpAckFrequency = true; } },
            ],
        },
        new PresetDefinition
        {
            Id = "max-response", Title = "Максимальная отзывчивость", Category = "Производительность", Icon = "TopSpeed24",
            Risk = PresetRisk.Aggressive,
            Description = "Точный системный таймер 0.5 мс и отключение гибернации: отклик важнее экономии энергии. Ноутбук перестанет уходить в гибернацию.",
            Keywords = "таймер timer resolution 0.5 мс гибернация hiberfil отклик инпут лаг",
            Steps =
            [
                new PresetStep { Label = "Точный системный таймер (0.5 мс)", Apply = s => Task.Run(() => { MouseTweaksService.InitializeTimerResolutionAtStartup(true); s.HighPrecisionTimer = true; }) },
                new PresetStep { Label = "Отключить гибернацию", Apply = _ => SystemStorageTweaksService.SetHibernationAsync(false) },
            ],
        },
    ];

    /// <summary>
    /// This checks only the limits set on the preset itself. StepsFor applies each step's own
    /// limits, so an available preset can still yield an empty step list.
    /// </summary>
    public static WindowsVersionService.Availability CheckAvailability(PresetDefinition preset) =>
        WindowsVersionService.Check(preset.MinBuild, preset.MaxBuild, preset.Windows11Only, preset.RequiredEdition);

    /// <summary>The steps this system can run; the others are skipped.</summary>
    public static IReadOnlyList<PresetStep> StepsFor(PresetDefinition preset) =>
        preset.Steps
            .Where(step => WindowsVersionService.Check(step.MinBuild, step.MaxBuild, step.Windows11Only, step.RequiredEdition).IsAvailable)
            .ToList();

    /// <summary>Already localized: the page shows it as it is.</summary>
    public static string RiskLabel(PresetRisk risk) => risk switch
    {
        PresetRisk.Moderate => LocalizationService.T("Умеренный риск"),
        PresetRisk.Aggressive => LocalizationService.T("Высокий риск"),
        _ => LocalizationService.T("Безопасно"),
    };
}
