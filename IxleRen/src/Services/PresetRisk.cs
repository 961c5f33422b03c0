namespace IxleRen.Services;

/// <summary>How far a preset reaches: Safe changes are harmless to undo, Aggressive ones trade features for speed.</summary>
public enum PresetRisk
{
    Safe,
    Moderate,
    Aggressive,
}
