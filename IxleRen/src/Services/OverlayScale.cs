namespace IxleRen.Services;

/// <summary>Size of the overlay: 0.88, 1 and 1.16 times.</summary>
public enum OverlayScale
{
    Compact,
    Standard,
    Large,
}
