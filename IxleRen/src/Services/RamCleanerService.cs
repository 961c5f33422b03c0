using System.Diagnostics;
using System.Runtime.InteropServices;

namespace IxleRen.Services;

/// <summary>
/// Очистка ОЗУ: сбрасывает рабочие наборы процессов и очищает standby-список (нужны права
/// администратора; без них чистится только то, к чему есть доступ).
/// </summary>
public static class RamCleanerService
{
    /// <summary>
    /// Trims every process it may open and purges the standby list, then returns how many MB of
    /// physical memory became available (0 when nothing was freed).
    /// </summary>
    public static Task<long> CleanAsync() => Task.Run(() =>
    {
        // Measured before and after, so the result is the change in available memory, which other
        // processes also move. A drop is reported as 0.
        var before = AvailableBytes();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                // Processes that cannot be opened or trimmed (access denied, already exited) are
                // skipped. Each Process is disposed either way.
                try { EmptyWorkingSet(process.Handle); } catch { }
            }
        }

        PurgeStandbyList();
        // Bytes to whole MB, truncated: 1.9 MB freed reports 1.
        return Math.Max(0, (AvailableBytes() - before) / (1024 * 1024));
    });

    /// <summary>Physical memory load in percent (0 when it can't be read).</summary>
    public static int GetMemoryUsagePercent() => (int)(ReadMemoryStatus()?.MemoryLoad ?? 0);

    /// <summary>Hands this process's own idle pages back to the system (used while it sits in the tray).</summary>
    public static void TrimOwnProcessMemory()
    {
        try
        {
            // Collecting and waiting for finalisers first lets freed managed memory go before the
            // working set is trimmed. Every failure in here is swallowed.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            using var self = Process.GetCurrentProcess();
            EmptyWorkingSet(self.Handle);
        }
        catch { }
    }

    private static long AvailableBytes() => (long)(ReadMemoryStatus()?.AvailPhys ?? 0);

    /// <summary>GlobalMemoryStatusEx, or null when it can't be read.</summary>
    private static MemoryStatusEx? ReadMemoryStatus()
    {
        // GlobalMemoryStatusEx requires Length to be set to the struct size before the call.
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        try { return GlobalMemoryStatusEx(ref status) ? status : null; }
        catch { return null; }
    }

    private static void PurgeStandbyList()
    {
        try
        {
            // Without this privilege the purge is skipped, and only the working-set trims count.
            if (!EnablePrivilege("SeProfileSingleProcessPrivilege")) return;
            int command = MemoryPurgeStandbyList;
            // The returned status is not checked. A failed purge just leaves the standby list as
            // it was.
            NtSetSystemInformation(SystemMemoryListInformation, ref command, sizeof(int));
        }
        catch { }
    }

    private static bool EnablePrivilege(string name)
    {
        // TokenAdjustPrivileges is needed to enable a privilege and TokenQuery to read the token.
        // The handle is closed in finally.
        if (!OpenProcessToken(GetCurrentProcess(), TokenAdjustPrivileges | TokenQuery, out var token)) return false;
        try
        {
            var privileges = new TokenPrivileges { Count = 1, Attributes = SePrivilegeEnabled };
            return LookupPrivilegeValue(null, name, out privileges.Luid)
                && AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero)
                && Marshal.GetLastWin32Error() == 0;
        }
        finally
        {
            CloseHandle(token);
        }
    }

    private const int SystemMemoryListInformation = 80;
    private const int MemoryPurgeStandbyList = 4;
    private const uint TokenAdjustPrivileges = 0x20;
    private const uint TokenQuery = 0x8;
    private const uint SePrivilegeEnabled = 0x2;

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    /// <summary>
    /// Pack = 4 puts Luid straight after Count at offset 4, as in the native TOKEN_PRIVILEGES with
    /// one entry. Default packing would pad it to offset 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivileges
    {
        public uint Count;
        public long Luid;
        public uint Attributes;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool EmptyWorkingSet(IntPtr process);

    [DllImport("ntdll.dll")]
    private static extern int NtSetSystemInformation(int infoClass, ref int info, int length);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValue(string? systemName, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TokenPrivileges newState, int bufferLength, IntPtr previousState, IntPtr returnLength);
}
