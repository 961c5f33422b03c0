/*
 * Reads and changes hibernation, pagefile and update-cache state for the C: drive by combining
 * registry reads, file sizes and external tools (powercfg, PowerShell, DISM) run through
 * CommandRunner. The read methods swallow exceptions and fall back to defaults. The change methods
 * turn a nonzero tool exit code into an InvalidOperationException carrying stderr, or stdout when
 * stderr is blank. The hibernation and cleanup methods measure state before and after the tool
 * runs: hiberfil.sys size for hibernation, free bytes on C: for cleanup. They return the
 * difference as the space freed.
 */
using System.IO;
using Microsoft.Win32;

namespace IxleRen.Services
{
    public static class SystemStorageTweaksService
    {
        private const string PowerRegPath = @"SYSTEM\CurrentControlSet\Control\Power";
        private const string MemoryManagementRegPath = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";

        /// <summary>
        /// SizeGb is the length of hiberfil.sys in GiB, rounded to two decimals, and 0 when the
        /// file is absent or unreadable.
        /// </summary>
        public sealed record HibernationStatus(bool Enabled, double SizeGb);
        public sealed record PagefileStatus(PagefileMode Mode, int InitialMb, int MaximumMb, double CurrentFileSizeGb);

        public enum PagefileMode
        {
            SystemManaged = 0,
            Custom = 1,
            Disabled = 2
        }

        public static HibernationStatus GetHibernationStatus()
        {
            bool enabled = false;
            double size = 0;
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(PowerRegPath, false);
                object? v = key?.GetValue("HibernateEnabled");
                // Any nonzero DWORD counts as enabled, and a missing key or value leaves it false.
                if (v is int i) enabled = i != 0;
            }
            catch { }
            try
            {
                var f = new FileInfo(@"C:\hiberfil.sys");
                // An existing hiberfil.sys forces Enabled to true even when the registry says 0.
                // For example, 6,871,947,674 bytes becomes 6.4.
                if (f.Exists) { enabled = true; size = Math.Round(f.Length / 1024.0 / 1024.0 / 1024.0, 2); }
            }
            catch { }
            return new HibernationStatus(enabled, size);
        }

        public static async Task<double> SetHibernationAsync(bool enable)
        {
            var before = GetHibernationStatus();
            string arg = enable ? "on" : "off";
            var (code, outp, err) = await CommandRunner.RunProcessAsync("powercfg.exe", "/hibernate " + arg);
            if (code != 0) throw new InvalidOperationException(string.IsNullOrWhiteSpace(err) ? outp : err);
            var after = GetHibernationStatus();
            // Freed space is the size before minus the size after, floored at 0. Turning
            // hibernation off with a 6.4 GiB file returns 6.4; turning it on would give a negative
            // value, so it returns 0.
            return Math.Max(0, Math.Round(before.SizeGb - after.SizeGb, 2));
        }

        public static PagefileStatus GetPagefileStatus()
        {
            PagefileMode mode = PagefileMode.SystemManaged;
            // These defaults are returned unchanged for every mode except Custom.
            int initial = 4096, maximum = 8192;
            double size = 0;
            try
            {
                var f = new FileInfo(@"C:\pagefile.sys");
                if (f.Exists) size = Math.Round(f.Length / 1024.0 / 1024.0 / 1024.0, 2);
            }
            catch { }
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(MemoryManagementRegPath, false);
                string[]? files = key?.GetValue("PagingFiles") as string[];
                // A missing, empty or all-blank PagingFiles value means Disabled and returns
                // early, still reporting the current file size.
                if (files == null || files.Length == 0 || files.All(string.IsNullOrWhiteSpace))
                {
                    mode = PagefileMode.Disabled;
                    return new PagefileStatus(mode, initial, maximum, size);
                }
                string first = files.First(s => !string.IsNullOrWhiteSpace(s)).Trim();
                string[] parts = first.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Only the first non-blank entry is read, and its last two tokens are the sizes.
                // "C:\pagefile.sys 2048 4096" gives Custom 2048/4096, "0 0" gives SystemManaged,
                // and an entry with fewer than three tokens also gives SystemManaged.
                if (parts.Length >= 3 && int.TryParse(parts[^2], out int ini) && int.TryParse(parts[^1], out int maxi))
                {
                    if (ini == 0 && maxi == 0) { mode = PagefileMode.SystemManaged; }
                    else { mode = PagefileMode.Custom; initial = ini; maximum = maxi; }
                }
                else mode = PagefileMode.SystemManaged;
            }
            catch { }
            return new PagefileStatus(mode, initial, maximum, size);
        }

        public static async Task ApplyPagefileAsync(PagefileMode mode, int initialMb, int maximumMb)
        {
            string value;
            switch (mode)
            {
                case PagefileMode.Disabled:
                    value = "@()";
                    break;
                case PagefileMode.SystemManaged:
                    // An entry with no sizes reads back as SystemManaged in GetPagefileStatus
                    // because it has fewer than three tokens.
                    value = "@('?:\\pagefile.sys')";
                    break;
                default:
                    var ini = Math.Clamp(initialMb, 256, 131072);
                    // The maximum is never below the initial size, and both stay within
                    // 256..131072. For example, 100 and 50 become 256 and 256.
                    var max = Math.Clamp(Math.Max(ini, maximumMb), ini, 131072);
                    value = $"@('C:\\pagefile.sys {ini} {max}')";
                    break;
            }
            // The value is inserted unquoted as a PowerShell array expression. Setting
            // ErrorActionPreference to Stop makes a failed registry write end the script.
            var script = $@"
$ErrorActionPreference = 'Stop'
Set-ItemProperty -Path 'HKLM:\{MemoryManagementRegPath}' -Name 'PagingFiles' -Type MultiString -Value {value} -Force
";
            var (code, outp, err) = await CommandRunner.RunPowerShellAsync(script);
            if (code != 0) throw new InvalidOperationException(string.IsNullOrWhiteSpace(err) ? outp : err);
        }

        public static double GetUpdateCacheSizeMb()
        {
            try
            {
                var dir = new DirectoryInfo(@"C:\Windows\SoftwareDistribution\Download");
                if (!dir.Exists) return 0;
                long size = 0;
                foreach (var f in dir.EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    // Files that fail to report a length are skipped, so the total can undercount.
                    try { size += f.Length; } catch { }
                }
                return Math.Round(size / 1024.0 / 1024.0, 1);
            }
            catch { return 0; }
        }

        public static async Task<double> CleanWinSxSAndUpdateCacheAsync(Action<string>? onLine, CancellationToken ct)
        {
            long freeBefore = GetSystemDriveFreeBytes();

            onLine?.Invoke(LocalizationService.T("Очистка кэша загруженных обновлений (SoftwareDistribution\\Download)…"));
            // This script's exit code is never checked, and every command continues silently on
            // error.
            var svcScript = @"
Stop-Service -Name wuauserv -Force -ErrorAction SilentlyContinue
Stop-Service -Name bits -Force -ErrorAction SilentlyContinue
Remove-Item -Path 'C:\Windows\SoftwareDistribution\Download\*' -Recurse -Force -ErrorAction SilentlyContinue
";
            await CommandRunner.RunPowerShellAsync(svcScript);

            onLine?.Invoke(LocalizationService.T("Очистка устаревших компонентов хранилища WinSxS (DISM StartComponentCleanup)…"));
            var (code, outp, err) = await CommandRunner.RunProcessAsync("dism.exe", "/Online /Cleanup-Image /StartComponentCleanup",
                line => onLine?.Invoke(line), ct);
            // Once cancellation is requested, a nonzero DISM exit is not treated as an error.
            if (code != 0 && !ct.IsCancellationRequested)
            {
                // When stderr is present, the message is stderr followed by stdout.
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(err) ? outp : err + outp);
            }

            long freeAfter = GetSystemDriveFreeBytes();
            // No growth in free space returns 0. A gain of 1,048,576,000 bytes returns 1000.0 MB.
            if (freeAfter <= freeBefore) return 0;
            return Math.Round((freeAfter - freeBefore) / 1024.0 / 1024.0, 1);
        }

        private static long GetSystemDriveFreeBytes()
        {
            try
            {
                var drive = new DriveInfo("C");
                // Returns 0 when the drive is not ready or the query throws.
                return drive.IsReady ? drive.AvailableFreeSpace : 0;
            }
            catch { return 0; }
        }
    }
}
