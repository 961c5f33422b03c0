using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxleRen.Services;

/// <summary>
/// Настройки оверлея: %LocalAppData%\G-Score\overlay.json. Отсутствующий или повреждённый файл даёт
/// значения по умолчанию, которые показывает страница оверлея.
/// </summary>
public sealed class OverlaySettings
{
    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "G-Score", "overlay.json");

    /// <summary>
    /// Enums are stored by member name, not by number, so reordering the members of
    /// OverlayVisualStyle or the other enums keeps saved files readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public bool Enabled { get; set; }
    public bool AutoStartWithTweaker { get; set; }
    /// <summary>
    /// Null is allowed and is saved as null. F9 applies only when the property is absent from the
    /// file.
    /// </summary>
    public string? Hotkey { get; set; } = "F9";

    public bool ShowFps { get; set; } = true;
    public bool ShowFrametime { get; set; }
    public bool ShowOnePercentLow { get; set; }
    public bool ShowCpu { get; set; } = true;
    public bool ShowCpuTemp { get; set; }
    public bool ShowGpu { get; set; } = true;
    public bool ShowGpuTemp { get; set; }
    public bool ShowRam { get; set; } = true;
    public bool ShowProcessName { get; set; }
    public bool ShowPerCoreCpu { get; set; }
    public bool ShowDetailedGpu { get; set; }
    public bool ShowFramerateGraph { get; set; }

    public OverlayVisualStyle VisualStyle { get; set; } = OverlayVisualStyle.Classic;
    public OverlayPosition Position { get; set; } = OverlayPosition.TopLeft;
    public double CustomLeft { get; set; }
    public double CustomTop { get; set; }
    public OverlayLayoutMode Layout { get; set; } = OverlayLayoutMode.Horizontal;
    public OverlayScale Scale { get; set; } = OverlayScale.Standard;
    /// <summary>
    /// The default of 1000 ms gives one overlay update per second.
    /// </summary>
    public int RefreshIntervalMs { get; set; } = 1000;
    public bool UseAppTheme { get; set; }
    public int BackgroundOpacityPercent { get; set; } = 70;

    /// <summary>Never throws: OverlayService reads it in its static initializer.</summary>
    public static OverlaySettings Load() => JsonFile.LoadOrDefault<OverlaySettings>(FilePath, JsonOptions, "Overlay");

    /// <summary>Called on every slider tick and drag: a failed write is logged, not thrown.</summary>
    public static void Save(OverlaySettings settings)
    {
        try
        {
            // On the first save the G-Score folder does not exist yet. CreateDirectory does
            // nothing when it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, JsonOptions));
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Overlay", "overlay.json could not be written", ex);
        }
    }
}
