using Microsoft.Win32;

namespace IxleRen.Services;

public static class AccessibilityTweaks
{
    private const string StickyKeysPath = @"Control Panel\Accessibility\StickyKeys";

    /// <summary>
    /// Whether Shift-key sticky keys is currently disabled in user registry.
    /// </summary>
    public static bool GetStickyKeysDisabled()
    {
        // Any read failure reports "not disabled".
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(StickyKeysPath, false);
            // Only a string value of exactly "0" counts. A missing key, a missing value or a DWORD
            // value gives false.
            return key?.GetValue("Flags") as string == "0";
        }
        catch { return false; }
    }

    /// <summary>
    /// Disables (true) or re-enables (false) sticky keys for the current user.
    /// Windows default flags = 510; we set Flags=0 and HotkeyActive/HotkeyApproved=0 to disable.
    /// </summary>
    public static void SetStickyKeysDisabled(bool disable)
    {
        // Creates the key if absent. Unlike the getter, exceptions reach the caller.
        using var key = Registry.CurrentUser.CreateSubKey(StickyKeysPath, true);
        if (key is null) return;

        if (disable)
        {
            key.SetValue("Flags", "0", RegistryValueKind.String);
            key.SetValue("HotkeyActive", "0", RegistryValueKind.String);
            key.SetValue("HotkeyApproved", "0", RegistryValueKind.String);
        }
        else
        {
            // Re-enabling writes fixed values. Whatever was there before disabling is not
            // restored.
            key.SetValue("Flags", "510", RegistryValueKind.String);
            key.SetValue("HotkeyActive", "1", RegistryValueKind.String);
            key.SetValue("HotkeyApproved", "1", RegistryValueKind.String);
        }
    }
}
