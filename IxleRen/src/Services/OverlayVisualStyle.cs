namespace IxleRen.Services;

/// <summary>How the overlay draws its metrics.</summary>
public enum OverlayVisualStyle
{
    Classic,
    TelemetryText,
    RoundedGlass,
    GamingBars,
}
