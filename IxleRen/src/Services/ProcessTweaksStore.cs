using System.IO;
using System.Text.Json;

namespace IxleRen.Services;

/// <summary>
/// Фоновые функции управления процессами: %LocalAppData%\G-Score\process_tweaks.json. Любая из них
/// держит приложение в трее, пока она включена.
/// </summary>
public sealed class ProcessTweaksStore
{
    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "G-Score", "process_tweaks.json");

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>Raise the priority of this process (e.g. "game.exe") to High whenever it runs.</summary>
    public bool AutoPriorityEnabled { get; set; }
    public string AutoPriorityProcess { get; set; } = string.Empty;

    /// <summary>Keep this process on physical cores only (one logical processor per core).</summary>
    public bool AffinityEnabled { get; set; }
    public string AffinityProcess { get; set; } = string.Empty;

    /// <summary>Clean RAM whenever memory load goes above the threshold.</summary>
    public bool AutoRamThresholdEnabled { get; set; }
    public int AutoRamThresholdPercent { get; set; } = 85;

    /// <summary>Clean RAM when one of the configured game processes starts.</summary>
    public bool AutoRamOnGameLaunchEnabled { get; set; }

    public bool RequiresBackgroundTray =>
        AutoPriorityEnabled || AffinityEnabled || AutoRamThresholdEnabled || AutoRamOnGameLaunchEnabled;

    /// <summary>Cheap and never throws: the tray and the search read it often.</summary>
    public static ProcessTweaksStore Load() => JsonFile.LoadOrDefault<ProcessTweaksStore>(FilePath, JsonOptions, "ProcessTweaks");
}
