using System.IO;
using System.Text.Json;
using IxleRen.Services;

namespace IxleRen.Models;

/// <summary>
/// Настройки приложения: %LocalAppData%\G-Score\settings.json, ключи в PascalCase. Установщик пишет туда
/// только Language, поэтому всё, чего нет в файле, берёт значение по умолчанию.
/// </summary>
public sealed class AppSettings
{
    private static string DataRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "G-Score");

    private static string SettingsPath => Path.Combine(DataRoot, "settings.json");

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public string ThemeId { get; set; } = "G-Score";
    public string UiStyle { get; set; } = "Windows";
    public string? Language { get; set; }
    public bool? EnableAnimations { get; set; }
    public bool HighPrecisionTimer { get; set; }

    // Состояние твиков, которое показывает поиск.
    public bool? ShowHiddenFiles { get; set; }
    public bool? ShowFileExtensions { get; set; }
    public bool? ShowSystemFiles { get; set; }
    public bool? LaunchToThisPc { get; set; }
    public bool? OldContextMenu { get; set; }
    public bool? RemoveContextDelay { get; set; }
    public bool? OpenInTerminal { get; set; }
    public bool? CopyPath { get; set; }
    public bool? DisableWindowsAnimation { get; set; }
    public bool? DisableVisualEffects { get; set; }
    public bool? Transparency { get; set; }
    public bool? DisableLockScreenBlur { get; set; }
    public bool? ReduceAds { get; set; }
    public bool? DisableFso { get; set; }
    public bool? DisableMpo { get; set; }
    public bool? DisableGameDvr { get; set; }
    public bool? QuickCoreParking { get; set; }
    public bool? UltimatePerformance { get; set; }
    public bool GpuPriority { get; set; }
    public bool DisableNagle { get; set; }
    public bool? DisableAutoTuning { get; set; }
    public bool TcpAckFrequency { get; set; }
    public bool DisableSystemResponsiveness { get; set; }
    public bool TelemetryPolicy { get; set; }
    public bool TelemetryDiagTrack { get; set; }
    public bool? RawMouseInput { get; set; }
    public bool? DisableDynamicTick { get; set; }

    /// <summary>Reads the file on every call. A missing or broken file gives the defaults.</summary>
    public static AppSettings Load() => JsonFile.LoadOrDefault<AppSettings>(SettingsPath, JsonOptions, "Settings");

    public void Save()
    {
        Directory.CreateDirectory(DataRoot);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, JsonOptions));
    }

    /// <summary>The folder of configs to publish, beside settings.json; created when missing.</summary>
    public static string EnsureConfigsFolder()
    {
        var folder = Path.Combine(DataRoot, "configs");
        Directory.CreateDirectory(folder);
        return folder;
    }
}
