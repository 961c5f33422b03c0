/*
 * Reports whether four Windows protections (Defender, SmartScreen, the standard-profile firewall
 * and UAC) are marked off by a registry DWORD. Each getter passes its key, its value name and the
 * number that means off to Disabled.
 */
using Microsoft.Win32;

namespace IxleRen.Services;

/// <summary>Whether Windows protections are switched off, read on every search keystroke: null when unknown.</summary>
public static class SecurityService
{
    public static bool? GetDefenderDisabled() =>
        Disabled(Registry.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows Defender", "DisableAntiSpyware", whenOff: 1);

    public static bool? GetSmartScreenDisabled() =>
        Disabled(Registry.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\System", "EnableSmartScreen", whenOff: 0);

    public static bool? GetFirewallDisabled() =>
        Disabled(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\StandardProfile", "EnableFirewall", whenOff: 0);

    public static bool? GetUacDisabled() =>
        Disabled(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA", whenOff: 0);

    /// <summary>
    /// Example for EnableLUA with whenOff 0: a stored 0 gives true, a 1 gives false, and a missing
    /// or unreadable value gives null rather than false.
    /// </summary>
    private static bool? Disabled(RegistryKey hive, string path, string name, int whenOff) =>
        RegistryValue.ReadDword(hive, path, name) is { } value ? value == whenOff : null;
}
