using System.Diagnostics;
using System.IO;
using System.Management;

namespace IxleRen.Services;

/// <summary>
/// Runs the background process features of ProcessTweaksStore: auto-priority, physical-core
/// affinity and the two RAM auto-cleans. Polls every 3 s while any of them is on.
/// </summary>
public static class ProcessPriorityWatcher
{
    private const int PollMs = 3000;
    private static readonly TimeSpan RamCleanCooldown = TimeSpan.FromMinutes(1);

    private static readonly object Gate = new();
    private static Timer? _timer;
    private static ProcessTweaksStore _settings = new();
    private static HashSet<int> _seenGamePids = new();
    private static DateTime _lastRamCleanUtc = DateTime.MinValue;
    private static int _polling;

    /// <summary>
    /// Re-reads the saved features, starts or stops the watcher to match, then syncs the tray
    /// icon. Call after the settings change.
    /// </summary>
    public static void Refresh(bool notifyIfActivated)
    {
        lock (Gate)
        {
            _settings = ProcessTweaksStore.Load();
            if (_settings.RequiresBackgroundTray)
            {
                _timer ??= new Timer(_ => Poll(), null, 0, PollMs);
            }
            else
            {
                _timer?.Dispose();
                _timer = null;
                _seenGamePids = new HashSet<int>();
            }
        }

        TrayService.SyncWithSettings(notifyIfActivated);
    }

    private static void Poll()
    {
        // A slow tick (RAM cleaning) is not overlapped by the next one.
        if (Interlocked.Exchange(ref _polling, 1) == 1) return;
        try
        {
            var s = _settings;
            if (s.AutoPriorityEnabled) ForEachProcess(s.AutoPriorityProcess, p =>
            {
                if (p.PriorityClass != ProcessPriorityClass.High) p.PriorityClass = ProcessPriorityClass.High;
            });

            if (s.AffinityEnabled && PhysicalCoreMask.Value is { } mask) ForEachProcess(s.AffinityProcess, p =>
            {
                if (p.ProcessorAffinity != mask) p.ProcessorAffinity = mask;
            });

            bool gameStarted = false;
            if (s.AutoRamOnGameLaunchEnabled)
            {
                var pids = new HashSet<int>();
                ForEachProcess(s.AutoPriorityProcess, p => pids.Add(p.Id));
                ForEachProcess(s.AffinityProcess, p => pids.Add(p.Id));
                gameStarted = pids.Any(id => !_seenGamePids.Contains(id));
                _seenGamePids = pids;
            }

            bool overThreshold = s.AutoRamThresholdEnabled && RamCleanerService.GetMemoryUsagePercent() > s.AutoRamThresholdPercent;
            if ((gameStarted || overThreshold) && DateTime.UtcNow - _lastRamCleanUtc >= RamCleanCooldown)
            {
                _lastRamCleanUtc = DateTime.UtcNow;
                RamCleanerService.CleanAsync().GetAwaiter().GetResult();
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn("ProcessWatcher", "Poll failed", ex);
        }
        finally
        {
            Volatile.Write(ref _polling, 0);
        }
    }

    /// <summary>Runs the action on each running process of that name ("game.exe" or "game").</summary>
    private static void ForEachProcess(string name, Action<Process> action)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(name.Trim())))
        {
            using (process)
            {
                // Access denied or an exited process: skip it, try again next tick.
                try { action(process); } catch { }
            }
        }
    }

    /// <summary>
    /// One logical processor per physical core. With SMT, Windows numbers the two threads of a core
    /// next to each other, so every second processor is kept; without SMT nothing is excluded (null).
    /// </summary>
    private static readonly Lazy<IntPtr?> PhysicalCoreMask = new(() =>
    {
        try
        {
            int cores = 0;
            using (var searcher = new ManagementObjectSearcher("SELECT NumberOfCores FROM Win32_Processor"))
            using (var results = searcher.Get())
            {
                foreach (ManagementObject item in results)
                {
                    using var _ = item;
                    cores += Convert.ToInt32(item["NumberOfCores"]);
                }
            }

            int logical = Math.Min(Environment.ProcessorCount, IntPtr.Size * 8);
            if (cores <= 0 || logical != cores * 2) return null;
            long mask = 0;
            for (int i = 0; i < logical; i += 2) mask |= 1L << i;
            return (IntPtr)mask;
        }
        catch
        {
            return null;
        }
    });
}
