using Microsoft.Win32;

namespace IxleRen.Services;

/// <summary>Windows gaming switches, read on every search keystroke: null when unknown.</summary>
public static class GamingService
{
    /// <summary>Hardware-accelerated GPU scheduling: HwSchMode 2 is on, 1 is off.</summary>
    public static bool? GetHagsEnabled() =>
        RegistryValue.ReadDword(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode") switch
        {
            2 => true,
            1 => false,
            _ => null,
        };

    /// <summary>Game Mode: AutoGameModeEnabled; Windows leaves it unset while it is on by default.</summary>
    public static bool? GetGameModeEnabled() =>
        RegistryValue.ReadDword(Registry.CurrentUser, @"Software\Microsoft\GameBar", "AutoGameModeEnabled") is { } value ? value != 0 : null;
}
