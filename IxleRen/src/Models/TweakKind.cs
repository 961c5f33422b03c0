namespace IxleRen.Models;

/// <summary>What a search entry is: a page, a preset, a single tweak or a one-shot action.</summary>
public enum TweakKind
{
    Section,
    Preset,
    Tweak,
    Action,
}
