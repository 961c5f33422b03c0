using IxleRen.Models;


namespace IxleRen.Services;




/// <summary>
/// Every initializer must set Id and Title, and init-only members fix the entry once it is built.
/// </summary>
public sealed class TweakEntry
{

    public required string Id { get; init; }


    public required string Title { get; init; }


    public string Category { get; init; } = string.Empty;


    public string Description { get; init; } = string.Empty;


    public TweakKind Kind { get; init; } = TweakKind.Tweak;


    public string? Route { get; init; }


    public string? PresetId { get; init; }


    public Func<Task>? Run { get; init; }


    public bool NeedsConfirm { get; init; }


    public bool NotifyOnSuccess { get; init; }


    public string Keywords { get; init; } = string.Empty;


    public Func<AppSettings, string>? State { get; init; }


    public int MinBuild { get; init; }


    public int MaxBuild { get; init; }


    public bool Windows11Only { get; init; }


    public string? RequiredEdition { get; init; }
}




/// <summary>
/// Record equality compares Entry by reference, because TweakEntry is a class, along with
/// availability, state and score.
/// </summary>
public sealed record TweakSearchHit(TweakEntry Entry, WindowsVersionService.Availability Availability, string State, int Score);
