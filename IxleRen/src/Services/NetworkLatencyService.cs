/*
 * Reads and toggles latency-related registry settings: SystemResponsiveness, the Games task's GPU
 * priority, and the per-interface TcpAckFrequency and TcpNoDelay values. Each getter reports
 * whether the tweaked value is present and returns false on any error. SystemResponsiveness and
 * the GPU priority are written with the Registry API on a worker thread. The per-interface pair is
 * written by a PowerShell script run through CommandRunner.
 */
using System;
using System.Management;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace IxleRen.Services
{
    public static class NetworkLatencyService
    {
        private const string MultimediaReg = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
        private const string GamesReg      = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games";
        private const string TcpReg        = @"System\CurrentControlSet\Services\Tcpip\Parameters";

        // --- SystemResponsiveness ---
        // Default = 20 (20% to low-priority tasks).
        // Tweaked = 0.
        public static bool GetSystemResponsivenessEnabled()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(MultimediaReg);
                object value = key?.GetValue("SystemResponsiveness");
                // A missing or non-DWORD value counts as the default 20, so only an explicit 0
                // reports enabled.
                int sr = value is int v ? v : 20;
                return sr == 0;
            }
            catch { return false; }
        }

        public static Task SetSystemResponsivenessAsync(bool enable) => Task.Run(() =>
        {
            using var key = Registry.LocalMachine.OpenSubKey(MultimediaReg, writable: true)
                         ?? Registry.LocalMachine.CreateSubKey(MultimediaReg, writable: true)
                         ?? throw new InvalidOperationException(@"Failed to open HKLM\" + MultimediaReg);
            // Disabling writes 20 back rather than deleting the value.
            key.SetValue("SystemResponsiveness", enable ? 0 : 20, RegistryValueKind.DWord);
        });

        // --- TcpAckFrequency ---
        // Enable >>> TcpAckFrequency = 1 (no ACK delay, instant ACK per packet). Disable >>> 2 (default — ACK every 2 segments).
        // Iterates through all interface keys.
        public static bool GetTcpAckFrequencyEnabled()
        {
            try
            {
                using var interfacesRoot = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Services\Tcpip\Parameters\Interfaces");
                // A missing Interfaces key, or one with no subkeys, reads as disabled rather than
                // as all interfaces being set.
                if (interfacesRoot == null) return false;

                var subKeys = interfacesRoot.GetSubKeyNames();
                if (subKeys.Length == 0) return false;

                foreach (var sk in subKeys)
                {
                    using var iface = interfacesRoot.OpenSubKey(sk);
                    var val = iface?.GetValue("TcpAckFrequency");
                    // A missing value counts as 2, so a single interface without the value makes
                    // the whole check false.
                    int current = (val is int intVal) ? intVal : 2;
                    
                    if (current != 1) return false; // Требует строгого соответствия всем интерфейсам
                }
                return true;
            }
            catch { return false; }
        }

        public static async Task SetTcpAckFrequencyAsync(bool enable)
        {
            try
            {
                // Doubled braces become literal braces for the PowerShell foreach block, while the
                // single-brace expression inserts 1 or 2. The script sets the value on every
                // subkey of Interfaces.
                var (exitCode, _, stderr) = await CommandRunner.RunPowerShellAsync($@"
$interfaces = Get-ChildItem -Path 'HKLM:\{TcpReg}\Interfaces' -ErrorAction SilentlyContinue
foreach ($iface in $interfaces) {{
    Set-ItemProperty -Path $iface.PSPath -Name 'TcpAckFrequency' -Value {(enable ? 1 : 2)} -Type DWord -Force
}}
");
                // A non-zero exit code turns stderr into the message. The catch below wraps this
                // error and any runner error in InvalidOperationException, keeping the original as
                // the inner exception.
                if (exitCode != 0) throw new Exception(stderr);
            }
            catch (Exception ex) { throw new InvalidOperationException("Failed to set TcpAckFrequency", ex); }
        }

        // --- TCPNoDelay ---
        // Enable >>> TCPNoDelay = 1 (disables Nagle's algorithm).
        public static bool GetTcpNoDelayEnabled()
        {
            try
            {
                using var interfacesRoot = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Services\Tcpip\Parameters\Interfaces");
                if (interfacesRoot == null) return false;

                var subKeys = interfacesRoot.GetSubKeyNames();
                if (subKeys.Length == 0) return false;

                foreach (var sk in subKeys)
                {
                    using var iface = interfacesRoot.OpenSubKey(sk);
                    var val = iface?.GetValue("TcpNoDelay");
                    // A missing value counts as 0, so every interface needs an explicit 1 for this
                    // to return true.
                    int current = (val is int intVal) ? intVal : 0;
                    
                    if (current != 1) return false;
                }
                return true;
            }
            catch { return false; }
        }

        public static async Task SetTcpNoDelayAsync(bool enable)
        {
            try
            {
                // Disabling writes 0 to every interface instead of removing the value.
                var (exitCode, _, stderr) = await CommandRunner.RunPowerShellAsync($@"
$interfaces = Get-ChildItem -Path 'HKLM:\{TcpReg}\Interfaces' -ErrorAction SilentlyContinue
foreach ($iface in $interfaces) {{
    Set-ItemProperty -Path $iface.PSPath -Name 'TcpNoDelay' -Value {(enable ? 1 : 0)} -Type DWord -Force
}}
");
                if (exitCode != 0) throw new Exception(stderr);
            }
            catch (Exception ex) { throw new InvalidOperationException("Failed to set TCPNoDelay", ex); }
        }

        // --- GPU Priority ---
        // Enable >>> GPU Priority = 8, Priority = 6. Disable >>> GPU Priority = 0, Priority = 2.
        public static bool GetGpuPriorityEnabled()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(GamesReg);
                object value = key?.GetValue("GPU Priority");
                // Only GPU Priority is checked; the Priority value written alongside it does not
                // affect the result.
                return value is int v && v == 8;
            }
            catch { return false; }
        }

        public static Task SetGpuPriorityAsync(bool enable) => Task.Run(() =>
        {
            using var key = Registry.LocalMachine.OpenSubKey(GamesReg, writable: true)
                         ?? Registry.LocalMachine.CreateSubKey(GamesReg, writable: true)
                         ?? throw new InvalidOperationException(@"Failed to open HKLM\" + GamesReg);
            // GPU Priority is written first. If the Priority write then throws, GPU Priority has
            // already changed, and the getter reports the new state.
            key.SetValue("GPU Priority", enable ? 8 : 0, RegistryValueKind.DWord);
            key.SetValue("Priority", enable ? 6 : 2, RegistryValueKind.DWord);
        });
    }
}
