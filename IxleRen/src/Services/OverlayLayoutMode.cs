namespace IxleRen.Services;

/// <summary>Metrics in one row or stacked (the TelemetryText style always stacks).</summary>
public enum OverlayLayoutMode
{
    Horizontal,
    Vertical,
}
