namespace IxleRen.Services;

/// <summary>Where the overlay sits on the primary screen; Custom keeps the dragged CustomLeft/CustomTop.</summary>
public enum OverlayPosition
{
    TopLeft,
    TopRight,
    TopCenter,
    BottomLeft,
    BottomRight,
    Custom,
}
