namespace IxleRen.Services;

/// <summary>
/// A ready-made set of tweaks. Texts are source text (passed through LocalizationService.T on
/// screen); the version fields work as TweakEntry's.
/// </summary>
public sealed class PresetDefinition
{
    /// <summary>Unique, without the "preset:" prefix the search adds.</summary>
    public required string Id { get; init; }
    public required string Title { get; init; }
    public string Category { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Keywords { get; init; } = string.Empty;
    /// <summary>A Wpf.Ui SymbolRegular name, read by IconHelper.</summary>
    public string? Icon { get; init; }
    public PresetRisk Risk { get; init; }
    public int MinBuild { get; init; }
    public int MaxBuild { get; init; }
    public bool Windows11Only { get; init; }
    public string? RequiredEdition { get; init; }
    public IReadOnlyList<PresetStep> Steps { get; init; } = [];
}

/// <summary>
/// One change of a preset: calls the program's own tweak setter and records the matching
/// AppSettings flag (the caller saves the settings after the run). Apply runs off the UI thread.
/// </summary>
public sealed class PresetStep
{
    public required string Label { get; init; }
    public required Func<AppSettings, Task> Apply { get; init; }
    public int MinBuild { get; init; }
    public int MaxBuild { get; init; }
    public bool Windows11Only { get; init; }
    public string? RequiredEdition { get; init; }
}
