using Microsoft.Win32;

namespace IxleRen.Services;

/// <summary>Fast reads for the search's state column: null where the value can't be read.</summary>
internal static class RegistryValue
{
    /// <summary>The DWORD, null when missing or unreadable.</summary>
    public static int? ReadDword(RegistryKey hive, string path, string name)
    {
        try
        {
            using var key = hive.OpenSubKey(path, false);
            return key?.GetValue(name) is int value ? value : null;
        }
        catch
        {
            return null;
        }
    }
}
