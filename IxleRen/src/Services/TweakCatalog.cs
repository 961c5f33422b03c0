/*
 * Builds one static, searchable list of everything the app can open or run: UI sections, presets
 * copied from PresetCatalog, individual tweaks and one-shot actions, each described by a
 * TweakEntry. Search splits a query into tokens and scores every entry against its title,
 * keywords, category and description, in both the source and the localized text. Each hit is
 * paired with a build and edition availability check from WindowsVersionService and a state label
 * read from AppSettings or a service. The list is built once when the class initializes, and
 * Sections must be initialized before All because BuildAll reads it.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using IxleRen.Models;

namespace IxleRen.Services;

/// <summary>
/// Describes one catalog item. Which of Route, PresetId and Run is set follows Kind in the entries
/// built here: sections and tweaks carry a Route, presets a PresetId, and actions a Run delegate.
/// </summary>
public sealed class TweakEntry
{
    /// <summary>
    /// Unique key that starts with the kind: "sec:", "preset:", "tweak:" or "act:" in the entries
    /// built below.
    /// </summary>
    public required string Id { get; init; }
    /// <summary>
    /// Main search field. A token found at the very start of the title scores highest, and the
    /// localized form of the title is searched too.
    /// </summary>
    public required string Title { get; init; }
    /// <summary>
    /// Searched with weight 40. Sections leave it empty, so they are found only through their title
    /// and keywords.
    /// </summary>
    public string Category { get; init; } = string.Empty;
    /// <summary>
    /// Searched last, with weight 20. Most tweaks leave it empty, so they match only through title,
    /// keywords or category.
    /// </summary>
    public string Description { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to Tweak. It drives the empty-query filter in Search and the text returned by
    /// KindLabel.
    /// </summary>
    public TweakKind Kind { get; init; } = TweakKind.Tweak;
    /// <summary>
    /// Navigation key. Tweak entries reuse the Route values of the sections, such as "explorer" or
    /// "optimization".
    /// </summary>
    public string? Route { get; init; }
    /// <summary>
    /// Set only on entries built from PresetCatalog. It holds the preset's own id, without the
    /// "preset:" prefix that Id carries.
    /// </summary>
    public string? PresetId { get; init; }
    /// <summary>
    /// Work for Action entries only; it is null for every section, tweak and preset built here. The
    /// restore-point action signals failure by throwing.
    /// </summary>
    public Func<Task>? Run { get; init; }
    /// <summary>
    /// Set on the Explorer restart, restore-point and shader-cache actions. This class only stores
    /// the flag and never reads it.
    /// </summary>
    public bool NeedsConfirm { get; init; }
    /// <summary>
    /// Set on every entry in BuildActions. It is stored only and is not read in this class.
    /// </summary>
    public bool NotifyOnSuccess { get; init; }
    /// <summary>
    /// Space-separated extra search words, often mixing Russian and English terms. They are checked
    /// after the title, with weight 60.
    /// </summary>
    public string Keywords { get; init; } = string.Empty;
    /// <summary>
    /// Produces a hit's state text from the settings that Search loads once per call; null gives an
    /// empty state. Several delegates ignore the settings and query GamingService, SecurityService
    /// or ProcessTweaksStore instead.
    /// </summary>
    public Func<AppSettings, string>? State { get; init; }
    /// <summary>
    /// Lowest supported build, passed together with the next three fields to
    /// WindowsVersionService.Check. It is 0 when not set.
    /// </summary>
    public int MinBuild { get; init; }
    /// <summary>
    /// Upper build bound for the same check. No tweak or action here sets it; presets copy their
    /// own value.
    /// </summary>
    public int MaxBuild { get; init; }
    /// <summary>
    /// Passed to the availability check. Among the tweaks, only the classic context menu and the
    /// end-task button set it.
    /// </summary>
    public bool Windows11Only { get; init; }
    /// <summary>
    /// Edition requirement for the availability check. In this catalog only presets can supply one.
    /// </summary>
    public string? RequiredEdition { get; init; }
}

/// <summary>
/// One search result: the entry, its availability computed at search time, its state text and its
/// score. The state is empty when there is no State delegate or Flag received null, and the score
/// is 0 for every hit of an empty query.
/// </summary>
public sealed record TweakSearchHit(TweakEntry Entry, WindowsVersionService.Availability Availability, string State, int Score);

/// <summary>
/// Holds no mutable state. Its two lists are built during type initialization and every method only
/// reads them.
/// </summary>
public static class TweakCatalog
{
    /// <summary>
    /// Returns at most limit hits. With an empty or null query it lists sections and tweaks in
    /// catalog order. Otherwise it keeps only entries that match every token, sorted with available
    /// ones first, then by higher score, then by title in the current culture.
    /// </summary>
    public static IReadOnlyList<TweakSearchHit> Search(string query, int limit = 40)
    {
        // Lowercases with the invariant culture and splits on spaces and punctuation, including
        // guillemets and hyphens, so "multi-plane" becomes two tokens that must both match. Empty
        // pieces are dropped, so a query made only of separators behaves like no query.
        var tokens = (query ?? string.Empty).ToLowerInvariant()
            .Split(new[] { ' ', ',', ';', ':', '.', '(', ')', '«', '»', '-' }, StringSplitOptions.RemoveEmptyEntries);
        // Loaded once and shared by every State delegate in this call, so all state labels reflect
        // the settings as they stood at search time.
        var settings = AppSettings.Load();
        var hits = new List<TweakSearchHit>();

        // Walks the catalog in its built order. For an empty query that order carries straight
        // into the result.
        foreach (var entry in All)
        {
            // Called even for an empty query, in which case Score returns 0 and the value serves
            // only as the hit's score.
            var score = Score(entry, tokens);
            if (tokens.Length == 0)
            {
                // W stanie bez zapytania pokazuj tylko sekcje i pozycje ustawien
                // (Tweak), bez presetow i akcji.
                if (entry.Kind != TweakKind.Section && entry.Kind != TweakKind.Tweak) continue;
            }
            else if (score <= 0)
            {
                // A score of 0 means at least one token matched no field at all, so the entry is
                // dropped.
                continue;
            }

            // Availability and state are computed anew for each hit on every call; nothing is
            // cached between searches.
            hits.Add(new TweakSearchHit(entry, Check(entry), entry.State?.Invoke(settings) ?? string.Empty, score));
        }

        // No sorting on this path: hits keep the order of All, so sections come before tweaks.
        if (tokens.Length == 0)
        {
            // With the default limit of 40, this is the 22 sections followed by the first 18
            // tweaks.
            return hits.Take(limit).ToList();
        }

        // Availability outranks score, and Take runs after sorting. An available entry with a low
        // score can therefore push out an unavailable entry with a high score.
        return hits
            .OrderByDescending(h => h.Availability.IsAvailable)
            .ThenByDescending(h => h.Score)
            .ThenBy(h => h.Entry.Title, StringComparer.CurrentCulture)
            .Take(limit)
            .ToList();
    }

    /// <summary>
    /// Forwards the entry's build range, Windows 11 flag and edition to
    /// WindowsVersionService.Check. Search uses the result as its first sort key.
    /// </summary>
    public static WindowsVersionService.Availability Check(TweakEntry entry)
    {
        return WindowsVersionService.Check(entry.MinBuild, entry.MaxBuild, entry.Windows11Only,
            entry.RequiredEdition);
    }

    /// <summary>
    /// Maps a kind to its localized label. The default arm covers Tweak and any other value.
    /// </summary>
    public static string KindLabel(TweakKind kind) => kind switch
    {
        TweakKind.Section => LocalizationService.T("Раздел"),
        TweakKind.Preset => LocalizationService.T("Пресет"),
        TweakKind.Action => LocalizationService.T("Действие"),
        _ => LocalizationService.T("Твик"),
    };

    /// <summary>
    /// Turns a nullable flag into a localized on or off label. Null gives an empty string, which
    /// Search shows as no state.
    /// </summary>
    public static string Flag(bool? value) => value is null
        ? string.Empty
        : (value.Value ? LocalizationService.T("Включено") : LocalizationService.T("Выключено"));

    /// <summary>
    /// Adds one weight per token, taken from the first field the token matches: title prefix 120,
    /// title 90, keywords 60, category 40, description 20. A token that matches nothing makes the
    /// whole result 0. Example: "отключить mpo" on "Отключить MPO (Multi-Plane Overlay)" gives 120
    /// (prefix) plus 90 (inside the title), so 210.
    /// </summary>
    private static int Score(TweakEntry entry, string[] tokens)
    {
        // Guards the empty-query path, which Search also sends through here.
        if (tokens.Length == 0) return 0;

        // Each field's search text is built once per entry, not once per token.
        var title = SearchText(entry.Title);
        var keywords = SearchText(entry.Keywords);
        var category = SearchText(entry.Category);
        var description = SearchText(entry.Description);
        var total = 0;

        foreach (var token in tokens)
        {
            int part;
            // StartsWith looks at the start of the original title, because the localized copy
            // follows it after a space. Ordinal comparison works because both sides were
            // lowercased with the invariant culture.
            if (title.StartsWith(token, StringComparison.Ordinal))
                part = 120;
            else if (title.Contains(token, StringComparison.Ordinal))
                part = 90;
            else if (keywords.Contains(token, StringComparison.Ordinal))
                part = 60;
            else if (category.Contains(token, StringComparison.Ordinal))
                part = 40;
            else if (description.Contains(token, StringComparison.Ordinal))
                part = 20;
            else
                return 0;

            // Weights add up without a cap, and tokens are not deduplicated, so "меню меню" counts
            // the same match twice.
            total += part;
        }

        return total;
    }

    /// <summary>
    /// Joins the raw text with its translation from LocalizationService.T and lowercases the
    /// result, so a query in either language can match. Null or empty input gives an empty string,
    /// which no non-empty token can match.
    /// </summary>
    private static string SearchText(string? text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        return (text + " " + LocalizationService.T(text)).ToLowerInvariant();
    }

    /// <summary>
    /// The order here is also the order of results for an empty query: sections, presets, tweaks,
    /// actions. Presets and actions are left out of that listing but can still be found by query.
    /// </summary>
    private static IReadOnlyList<TweakEntry> BuildAll()
    {
        var list = new List<TweakEntry>();
        // Reads the Sections property, which relies on its initializer having run before the one
        // for All.
        list.AddRange(Sections);

        // Each preset is copied with a "preset:" id and the same version and edition limits, so
        // Search filters and sorts presets by the same availability rule as tweaks. No Route, Run
        // or State is set on these copies.
        foreach (var preset in PresetCatalog.All)
        {
            list.Add(new TweakEntry
            {
                Id = "preset:" + preset.Id,
                Title = preset.Title,
                Category = preset.Category,
                Description = preset.Description,
                Kind = TweakKind.Preset,
                PresetId = preset.Id,
                Keywords = preset.Keywords,
                MinBuild = preset.MinBuild,
                MaxBuild = preset.MaxBuild,
                Windows11Only = preset.Windows11Only,
                RequiredEdition = preset.RequiredEdition,
            });
        }

        // Tweaks follow the presets, so in the unfiltered listing they come right after the
        // sections.
        list.AddRange(BuildTweaks());
        // Actions go last. They appear only in results for a non-empty query.
        list.AddRange(BuildActions());
        return list;
    }

    /// <summary>
    /// Tweak entries only describe a setting and point to the page that holds it; none has Run.
    /// Entries with no State get an empty state string in search hits.
    /// </summary>
    private static IReadOnlyList<TweakEntry> BuildTweaks() =>
    [
        new TweakEntry
        {
            // Route repeats the Route of the section with the same key, so a tweak leads to the
            // same page as its section.
            Id = "tweak:show-hidden", Title = "Показ скрытых файлов", Category = "Проводник",
            Kind = TweakKind.Tweak, Route = "explorer",
            Keywords = "скрытые файлы hidden показать проводник",
            State = s => Flag(s.ShowHiddenFiles),
        },
        new TweakEntry
        {
            Id = "tweak:show-ext", Title = "Показ расширений файлов", Category = "Проводник",
            Kind = TweakKind.Tweak, Route = "explorer",
            Keywords = "расширения файлов hidefileext типы файлов",
            State = s => Flag(s.ShowFileExtensions),
        },
        new TweakEntry
        {
            Id = "tweak:show-system", Title = "Показ системных файлов", Category = "Проводник",
            Kind = TweakKind.Tweak, Route = "explorer",
            Keywords = "системные файлы скрытые superhidden защищённые",
            State = s => Flag(s.ShowSystemFiles),
        },
        new TweakEntry
        {
            Id = "tweak:this-pc", Title = "Открывать «Этот компьютер» в проводнике", Category = "Проводник",
            Kind = TweakKind.Tweak, Route = "explorer",
            Keywords = "этот компьютер этот пк проводник стартовая папка",
            State = s => Flag(s.LaunchToThisPc),
        },
        new TweakEntry
        {
            Id = "tweak:old-context", Title = "Классическое контекстное меню", Category = "Контекстное меню",
            Kind = TweakKind.Tweak, Route = "contextmenu", Windows11Only = true,
            Keywords = "контекстное меню classic правый клик windows 11 show more",
            State = s => Flag(s.OldContextMenu),
        },
        new TweakEntry
        {
            Id = "tweak:context-delay", Title = "Без задержки контекстного меню", Category = "Контекстное меню",
            Kind = TweakKind.Tweak, Route = "contextmenu",
            Keywords = "задержка контекстное меню menushowdelay быстрее",
            State = s => Flag(s.RemoveContextDelay),
        },
        new TweakEntry
        {
            Id = "tweak:terminal-context", Title = "Пункт «Открыть в Windows Terminal»", Category = "Контекстное меню",
            Kind = TweakKind.Tweak, Route = "contextmenu",
            Keywords = "windows terminal контекстное меню терминал открыть здесь",
            State = s => Flag(s.OpenInTerminal),
        },
        new TweakEntry
        {
            Id = "tweak:copy-path", Title = "Пункт «Копировать путь»", Category = "Контекстное меню",
            Kind = TweakKind.Tweak, Route = "contextmenu",
            Keywords = "копировать путь copy as path контекстное меню",
            State = s => Flag(s.CopyPath),
        },
        new TweakEntry
        {
            Id = "tweak:animations", Title = "Отключить анимации окон", Category = "Интерфейс",
            Kind = TweakKind.Tweak, Route = "optimization",
            Keywords = "анимации окна эффекты быстродействие интерфейс",
            State = s => Flag(s.DisableWindowsAnimation),
        },
        new TweakEntry
        {
            Id = "tweak:visual-effects", Title = "Отключить эффекты оформления", Category = "Интерфейс",
            Kind = TweakKind.Tweak, Route = "optimization",
            Keywords = "эффекты оформления визуальные анимации производительность",
            State = s => Flag(s.DisableVisualEffects),
        },
        new TweakEntry
        {
            Id = "tweak:transparency", Title = "Прозрачность интерфейса", Category = "Интерфейс",
            Kind = TweakKind.Tweak, Route = "personalization",
            Keywords = "прозрачность transparency акрил mica эффекты",
            State = s => Flag(s.Transparency),
        },
        new TweakEntry
        {
            Id = "tweak:lock-blur", Title = "Размытие экрана блокировки", Category = "Интерфейс",
            Kind = TweakKind.Tweak, Route = "personalization",
            Keywords = "размытие экран блокировки акрил logon blur",
            State = s => Flag(s.DisableLockScreenBlur),
        },
        new TweakEntry
        {
            Id = "tweak:end-task", Title = "Кнопка «Завершить задачу» на панели задач", Category = "Интерфейс",
            Kind = TweakKind.Tweak, Route = "personalization", MinBuild = WindowsVersionService.Windows11_22H2Build, Windows11Only = true,
            Keywords = "завершить задачу панель задач end task 22h2 диспетчер",
        },
        new TweakEntry
        {
            Id = "tweak:reduce-ads", Title = "Меньше рекламы и советов в системе", Category = "Приватность",
            Kind = TweakKind.Tweak, Route = "personalization",
            Keywords = "реклама советы рекомендации redirect reduce ads",
            State = s => Flag(s.ReduceAds),
        },
        new TweakEntry
        {
            Id = "tweak:fso", Title = "Отключить оптимизации во весь экран (FSO)", Category = "Игровая оптимизация",
            Kind = TweakKind.Tweak, Route = "optimization",
            Keywords = "fso fullscreen optimizations игры оптимизация во весь экран",
            State = s => Flag(s.DisableFso),
        },
        new TweakEntry
        {
            Id = "tweak:mpo", Title = "Отключить MPO (Multi-Plane Overlay)", Category = "Игровая оптимизация",
            Kind = TweakKind.Tweak, Route = "optimization", MinBuild = 19041,
            Keywords = "mpo multi-plane overlay оверлей мерцание видеокарта",
            State = s => Flag(s.DisableMpo),
        },
        new TweakEntry
        {
            Id = "tweak:gamedvr", Title = "Отключить запись Game DVR", Category = "Игровая оптимизация",
            Kind = TweakKind.Tweak, Route = "optimization",
            Keywords = "game dvr запись экран xbox бар фоновые записи",
            State = s => Flag(s.DisableGameDvr),
        },
        new TweakEntry
        {
            Id = "tweak:hags", Title = "Аппаратное планирование GPU (HAGS)", Category = "Игровая оптимизация",
            Kind = TweakKind.Tweak, Route = "optimization", MinBuild = 18362,
            Keywords = "hags gpu scheduling планирование видеокарты hwschmode",
            State = _ => Flag(GamingService.GetHagsEnabled()),
        },
        new TweakEntry
        {
            Id = "tweak:game-mode", Title = "Игровой режим Windows", Category = "Игровая оптимизация",
            Kind = TweakKind.Tweak, Route = "optimization",
            Keywords = "игровой режим game mode приоритет игры",
            State = _ => Flag(GamingService.GetGameModeEnabled()),
        },
        new TweakEntry
        {
            Id = "tweak:core-parking", Title = "Отключить парковку ядер CPU", Category = "Игровая оптимизация",
            Kind = TweakKind.Tweak, Route = "optimization",
            Keywords = "парковка ядер core parking cpu микрофризы",
            State = s => Flag(s.QuickCoreParking),
        },
        new TweakEntry
        {
            Id = "tweak:ultimate-plan", Title = "План «Максимальная производительность»", Category = "Игровая оптимизация",
            Kind = TweakKind.Tweak, Route = "optimization",
            Keywords = "план питания электропитание максимальная производительность ultimate",
            State = s => Flag(s.UltimatePerformance),
        },
        new TweakEntry
        {
            Id = "tweak:gpu-priority", Title = "Приоритет GPU для игр", Category = "Игровая оптимизация",
            Kind = TweakKind.Tweak, Route = "optimization",
            Keywords = "приоритет gpu gpu priority mmcss игры",
            State = s => Flag(s.GpuPriority),
        },
        new TweakEntry
        {
            Id = "tweak:nagle", Title = "Отключить алгоритм Nagle (TcpNoDelay)", Category = "Сети",
            Kind = TweakKind.Tweak, Route = "network",
            Keywords = "nagle tcp tcpnodelay пинг задержка сети интерфейсы",
            State = s => Flag(s.DisableNagle),
        },
        new TweakEntry
        {
            Id = "tweak:autotuning", Title = "Отключить автонастройку TCP", Category = "Сети",
            Kind = TweakKind.Tweak, Route = "network",
            Keywords = "автонастройка tcp autotuning receive window масштабирование окна",
            State = s => Flag(s.DisableAutoTuning),
        },
        new TweakEntry
        {
            Id = "tweak:tcpack", Title = "TcpAckFrequency = 1 (для игр)", Category = "Сети",
            Kind = TweakKind.Tweak, Route = "network",
            Keywords = "tcpackfrequency ack tcp задержка пинг игры",
            State = s => Flag(s.TcpAckFrequency),
        },
        new TweakEntry
        {
            Id = "tweak:sysresponsiveness", Title = "SystemResponsiveness = 10", Category = "Сети",
            Kind = TweakKind.Tweak, Route = "optimization",
            Keywords = "systemresponsiveness mmcss мультимедиа приоритет отклик",
            State = s => Flag(s.DisableSystemResponsiveness),
        },
        new TweakEntry
        {
            Id = "tweak:telemetry-policy", Title = "AllowTelemetry = 0 (политика)", Category = "Приватность",
            Kind = TweakKind.Tweak, Route = "systemrecovery",
            Keywords = "телеметрия allowtelemetry политика приватность данные",
            State = s => Flag(s.TelemetryPolicy),
        },
        new TweakEntry
        {
            Id = "tweak:diagtrack", Title = "Отключить службу DiagTrack", Category = "Приватность",
            Kind = TweakKind.Tweak, Route = "systemrecovery",
            Keywords = "diagtrack telemetry телеметрия служба опыт пользователей",
            State = s => Flag(s.TelemetryDiagTrack),
        },
        new TweakEntry
        {
            Id = "tweak:defender", Title = "Отключить Защитник Windows", Category = "Безопасность",
            Kind = TweakKind.Tweak, Route = "security",
            Keywords = "defender защитник антивирус отключить defender политика",
            State = _ => Flag(SecurityService.GetDefenderDisabled()),
        },
        new TweakEntry
        {
            Id = "tweak:smartscreen", Title = "Отключить SmartScreen", Category = "Безопасность",
            Kind = TweakKind.Tweak, Route = "security",
            Keywords = "smartscreen фильтр смартскрин проверка приложений",
            State = _ => Flag(SecurityService.GetSmartScreenDisabled()),
        },
        new TweakEntry
        {
            Id = "tweak:firewall", Title = "Отключить брандмауэр Windows", Category = "Безопасность",
            Kind = TweakKind.Tweak, Route = "security",
            Keywords = "брандмауэр firewall защита сети файрвол",
            State = _ => Flag(SecurityService.GetFirewallDisabled()),
        },
        new TweakEntry
        {
            Id = "tweak:uac", Title = "Отключить контроль учётных записей (UAC)", Category = "Безопасность",
            Kind = TweakKind.Tweak, Route = "security",
            Keywords = "uac контроль учётных записей запросы прав администратора",
            State = _ => Flag(SecurityService.GetUacDisabled()),
        },
        new TweakEntry
        {
            Id = "tweak:msi-mode", Title = "Режим прерываний устройств и приоритет", Category = "Игровая оптимизация",
            Kind = TweakKind.Tweak, Route = "optimization",
            Keywords = "msi mode interrupt affinity прерывания видеокарта сетевой адаптер usb контроллер ядро латентность инпут лаг",
        },
        new TweakEntry
        {
            Id = "tweak:raw-mouse", Title = "Точный ввод мыши 1:1 без ускорения", Category = "Игровая оптимизация",
            Kind = TweakKind.Tweak, Route = "optimization",
            Keywords = "мышь mouse raw input markc акселерация ускорение smoothmousexcurve mousedataqueuesize",
            State = s => Flag(s.RawMouseInput),
        },
        new TweakEntry
        {
            Id = "tweak:timer-resolution", Title = "Точный системный таймер (0.5 мс)", Category = "Игровая оптимизация",
            Kind = TweakKind.Tweak, Route = "optimization",
            Keywords = "timer resolution 0.5 ms globaltimerresolutionrequests таймер задержка отклик windows 11",
            State = s => Flag(s.HighPrecisionTimer),
        },
        new TweakEntry
        {
            Id = "tweak:dynamic-tick", Title = "Отключить Dynamic Tick и принудительный HPET", Category = "Игровая оптимизация",
            Kind = TweakKind.Tweak, Route = "optimization",
            Keywords = "dynamic tick disabledynamictick hpet useplatformclock таймер инпут лаг",
            State = s => Flag(s.DisableDynamicTick),
        },
        new TweakEntry
        {
            Id = "tweak:win32-priority", Title = "Приоритет активного окна (Win32PrioritySeparation)", Category = "Игровая оптимизация",
            Kind = TweakKind.Tweak, Route = "optimization",
            Keywords = "win32priorityseparation кванты приоритет окно игра отзывчивость",
        },
        new TweakEntry
        {
            Id = "tweak:auto-ram", Title = "Автоочистка ОЗУ (по порогу и при запуске игр)", Category = "Игровая оптимизация",
            Kind = TweakKind.Tweak, Route = "optimization",
            Keywords = "автоочистка озу ram трей фоновый режим mem reduct игры",
            State = _ => Flag(ProcessTweaksStore.Load().AutoRamThresholdEnabled || ProcessTweaksStore.Load().AutoRamOnGameLaunchEnabled),
        },
        new TweakEntry
        {
            Id = "tweak:hibernation", Title = "Управление гибернацией и файлом подкачки", Category = "Система",
            Kind = TweakKind.Tweak, Route = "systemrecovery",
            Keywords = "гибернация hiberfil pagefile файл подкачки ssd место очистить",
        },
        new TweakEntry
        {
            Id = "tweak:winsxs", Title = "Очистка кэша обновлений Windows", Category = "Система",
            Kind = TweakKind.Tweak, Route = "systemrecovery",
            Keywords = "winsxs softwaredistribution очистка обновлений dism startcomponentcleanup",
        },
        new TweakEntry
        {
            Id = "tweak:battery-report", Title = "Отчёт о батарее и износе аккумулятора", Category = "Система",
            Kind = TweakKind.Tweak, Route = "systemrecovery",
            Keywords = "батарея аккумулятор ноутбук износ ёмкость batteryreport powercfg",
        },
        new TweakEntry
        {
            Id = "tweak:msi-mode-pci", Title = "MSI Mode (режим прерываний PCI)", Category = "Производительность",
            Kind = TweakKind.Tweak, Route = "optimization",
            Keywords = "msi mode прерывания gpu видеокарта сеть usb pci инпут лаг input lag",
        },
        new TweakEntry
        {
            Id = "tweak:interrupt-affinity", Title = "Interrupt Affinity (привязка прерываний к ядрам)", Category = "Производительность",
            Kind = TweakKind.Tweak, Route = "optimization",
            Keywords = "interrupt affinity привязка прерываний ядра cpu msi приоритет",
        },
        new TweakEntry
        {
            Id = "tweak:shader-cache-page", Title = "Очистка кэша шейдеров", Category = "Система",
            Kind = TweakKind.Tweak, Route = "systemrecovery",
            Keywords = "шейдеры shader cache directx nvidia amd очистка кэш",
        },
        new TweakEntry
        {
            Id = "tweak:fake-bsod", Title = "Фейковый BSOD (Синий экран)", Category = "Оформление",
            Kind = TweakKind.Tweak, Route = "funsettings",
            Keywords = "bsod синий экран фейк прикол пранк фан fun",
        },
        new TweakEntry
        {
            Id = "tweak:rotate-screen-180", Title = "Поворот экрана на 180°", Category = "Оформление",
            Kind = TweakKind.Tweak, Route = "funsettings",
            Keywords = "поворот экрана 180 перевернуть дисплей монитор фан пранк",
        },
        new TweakEntry
        {
            Id = "tweak:logon-notice", Title = "Текст при входе в Windows", Category = "Оформление",
            Kind = TweakKind.Tweak, Route = "funsettings",
            Keywords = "текст вход блокировка экран legalnoticecaption legalnoticetext сообщение",
        },
    ];

    /// <summary>
    /// Actions are the only entries with Run set. Search's empty-query filter skips them.
    /// </summary>
    private static IReadOnlyList<TweakEntry> BuildActions() =>
    [
        new TweakEntry
        {
            // Ends every Explorer process and starts a new one, so shell settings take effect
            // without signing out.
            Id = "act:restart-explorer", Title = "Перезапустить проводник", Category = "Быстрые действия",
            Kind = TweakKind.Action, NeedsConfirm = true, NotifyOnSuccess = true,
            Description = "Закрывает и снова открывает explorer.exe — применяет настройки Explorer без перезагрузки.",
            Keywords = "перезапуск проводник explorer restart обновить",
            Run = async () =>
            {
                // Task.Run moves the blocking kill, wait and start off the calling thread.
                await Task.Run(() =>
                {
                    // Every explorer process found is ended before the new one starts, so the
                    // shell is replaced rather than run twice.
                    foreach (var proc in Process.GetProcessesByName("explorer"))
                    {
                        // A failure on one process, such as access denied or the process having
                        // already exited, is swallowed so the remaining processes are still
                        // handled. Dispose runs in finally either way.
                        try { proc.Kill(); proc.WaitForExit(); } catch { } finally { proc.Dispose(); }
                    }

                    // Dispose releases only the Process object; the new Explorer keeps running.
                    // The null-conditional covers Start returning null.
                    Process.Start("explorer.exe")?.Dispose();
                });
            },
        },
        new TweakEntry
        {
            Id = "act:clear-dns", Title = "Очистить кэш DNS", Category = "Быстрые действия",
            Kind = TweakKind.Action, NotifyOnSuccess = true,
            Description = "ipconfig /flushdns: сбрасывает кэш DNS, помогает при «сайт не открывается».",
            Keywords = "dns кэш очистить flushdns сеть",
            Run = async () => { await OptimizationService.ClearDnsCacheAsync(); },
        },
        new TweakEntry
        {
            Id = "act:clear-ram", Title = "Освободить оперативную память", Category = "Быстрые действия",
            Kind = TweakKind.Action, NotifyOnSuccess = true,
            Description = "Сбрасывает рабочие наборы процессов и очищает standby-память.",
            Keywords = "озу ram память освободить очистить оперативная",
            Run = async () => { await RamCleanerService.CleanAsync(); },
        },
        new TweakEntry
        {
            Id = "act:restore-point", Title = "Создать точку восстановления", Category = "Быстрые действия",
            Kind = TweakKind.Action, NeedsConfirm = true, NotifyOnSuccess = true,
            Description = "Точка восстановления системы — страховка перед изменениями твиков.",
            Keywords = "точка восстановления снимок системы restore point страховка",
            Run = async () =>
            {
                // A false result becomes an InvalidOperationException with a localized hint about
                // system protection, since this action can report failure only by throwing.
                if (!await DiagnosticsService.CreateRestorePointAsync("G-Score for PC"))
                {
                    throw new InvalidOperationException(LocalizationService.T(
                        "Не удалось создать точку восстановления. Проверьте, включена ли защита системы."));
                }
            },
        },
        new TweakEntry
        {
            Id = "act:tweak-backup", Title = "Создать снимок твиков G-Score", Category = "Быстрые действия",
            Kind = TweakKind.Action, NotifyOnSuccess = true,
            Description = "Сохраняет текущее состояние твиков, чтобы потом откатить изменения.",
            Keywords = "снимок backup бэкап сохранить состояние твиков откат",
            Run = async () => { await TweakBackupService.CreateAsync(); },
        },
        new TweakEntry
        {
            Id = "act:clear-thumbnails", Title = "Очистить кэш эскизов", Category = "Быстрые действия",
            Kind = TweakKind.Action, NotifyOnSuccess = true,
            Description = "Чистит кэш миниатюр проводника — помогает при «побитых» превью.",
            Keywords = "кэш эскизы превью thumbnails миниатюры очистить",
            Run = async () => { await OptimizationService.ClearThumbnailCacheAsync(); },
        },
        new TweakEntry
        {
            Id = "act:clear-shaders", Title = "Очистить кэш шейдеров", Category = "Быстрые действия",
            Kind = TweakKind.Action, NeedsConfirm = true, NotifyOnSuccess = true,
            Description = "Удаляет кэш шейдеров (DirectX/NVIDIA/AMD) — лечит артефакты и «тормоза» в играх. Первый запуск игры будет дольше.",
            Keywords = "шейдеры shader кэш directx nvidia amd очистить игры",
            Run = async () => { await ShaderCacheService.ClearAsync(); },
        },
    ];
    /// <summary>
    /// Top-level pages, each with a unique Route that the tweak entries reuse. This property is
    /// declared above All, so its initializer runs first; BuildAll reads it, and with the order
    /// reversed Sections would still be null at that point.
    /// </summary>
    public static IReadOnlyList<TweakEntry> Sections { get; } =
    [
        new TweakEntry { Id = "sec:explorer", Title = "Проводник и Рабочий стол", Kind = TweakKind.Section, Route = "explorer",
            Keywords = "проводник папки файлы explorer рабочий стол скрытые расширения ярлыки" },
        new TweakEntry { Id = "sec:wupdate", Title = "Windows Update", Kind = TweakKind.Section, Route = "wupdate",
            Keywords = "обновления windows update пауза перезагрузка центр обновления" },
        new TweakEntry { Id = "sec:systemrecovery", Title = "Система и восстановление", Kind = TweakKind.Section, Route = "systemrecovery",
            Keywords = "снимок бэкап backup откат восстановление точки защиты диагностика" },
        new TweakEntry { Id = "sec:security", Title = "Безопасность", Kind = TweakKind.Section, Route = "security",
            Keywords = "безопасность defender защитник smartscreen uac брандмауэр firewall вирусы" },
        new TweakEntry { Id = "sec:uwp", Title = "Удаление UWP приложений", Kind = TweakKind.Section, Route = "uwp",
            Keywords = "uwp приложения удаление магазин store bloatware xbox" },
        new TweakEntry { Id = "sec:personalization", Title = "Персонализация", Kind = TweakKind.Section, Route = "personalization",
            Keywords = "персонализация тема обои панель задач пуск акцент прозрачность виджеты" },
        new TweakEntry { Id = "sec:contextmenu", Title = "Контекстное меню", Kind = TweakKind.Section, Route = "contextmenu",
            Keywords = "контекстное меню правый клик задержка windows terminal копировать путь" },
        new TweakEntry { Id = "sec:shutdown", Title = "Таймер выключения", Kind = TweakKind.Section, Route = "shutdown",
            Keywords = "выключение таймер сон sleep shutdown питание" },
        new TweakEntry { Id = "sec:wincomponents", Title = "Компоненты Windows", Kind = TweakKind.Section, Route = "wincomponents",
            Keywords = "компоненты windows features функции hyper-v wsl .net" },
        new TweakEntry { Id = "sec:activation", Title = "Активация Windows", Kind = TweakKind.Section, Route = "activation",
            Keywords = "активация лицензия ключ hwid kms" },
        new TweakEntry { Id = "sec:apps", Title = "Установка приложений", Kind = TweakKind.Section, Route = "apps",
            Keywords = "приложения установка programs winget браузер" },
        new TweakEntry { Id = "sec:optimization", Title = "Игровая оптимизация", Kind = TweakKind.Section, Route = "optimization",
            Keywords = "оптимизация игры fps mpo game dvr fso hags приоритет питание" },
        new TweakEntry { Id = "sec:overlay", Title = "G-Score Overlay", Kind = TweakKind.Section, Route = "overlay",
            Keywords = "overlay оверлей fps cpu gpu ram мониторинг в игре время кадра frametime температура" },
        new TweakEntry { Id = "sec:network", Title = "Сетевые настройки", Kind = TweakKind.Section, Route = "network",
            Keywords = "сеть dns ping tcp nagle нагл ip wifi задержка адаптер" },
        new TweakEntry { Id = "sec:firstsetup", Title = "Быстрая настройка Windows", Kind = TweakKind.Section, Route = "firstsetup",
            Keywords = "быстрая настройка сценарии всё сразу новичок старт" },
        new TweakEntry { Id = "sec:presets", Title = "Пресеты", Kind = TweakKind.Section, Route = "presets",
            Keywords = "пресеты готовые наборы профиль один клик сценарий" },
        new TweakEntry { Id = "sec:processes", Title = "Управление процессами", Kind = TweakKind.Section, Route = "processes",
            Keywords = "процессы диспетчер задач приоритет завершить" },
        new TweakEntry { Id = "sec:autostart", Title = "Автозагрузка", Kind = TweakKind.Section, Route = "autostart",
            Keywords = "автозагрузка startup службы планировщик" },
        new TweakEntry { Id = "sec:pcinfo", Title = "Информация о ПК", Kind = TweakKind.Section, Route = "pcinfo",
            Keywords = "информация о пк железо cpu gpu ram материнская плата сведения" },
        new TweakEntry { Id = "sec:benchmark", Title = "Бенчмарк", Kind = TweakKind.Section, Route = "benchmark",
            Keywords = "бенчмарк тест производительность скорость cpu диск индекс замер" },
        new TweakEntry { Id = "sec:funsettings", Title = "Фановые настройки", Kind = TweakKind.Section, Route = "funsettings",
            Keywords = "фановые настройки эффекты приколы пасхалки" },
        new TweakEntry { Id = "sec:settings", Title = "Настройки / О программе", Kind = TweakKind.Section, Route = "settings",
            Keywords = "настройки о программе язык тема аккаунт обновление конфиги" },
    ];

    /// <summary>
    /// Built once during type initialization. Presets are copied from PresetCatalog at that moment,
    /// so later changes to that catalog do not show up here.
    /// </summary>
    public static IReadOnlyList<TweakEntry> All { get; } = BuildAll();
}
