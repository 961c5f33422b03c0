/*
 * Samples CPU, RAM, GPU, frame-rate and temperature data on a timed loop and pushes each result to
 * a topmost overlay window. Start, Stop, Toggle and ApplySettings switch that loop, the window and
 * an ETW frame tracker on and off, and save the Enabled flag in the settings. A global hotkey,
 * received by a hidden window hook, calls Toggle. All state is static and shared. _isStarted and
 * _fpsLock coordinate Start and Stop with the loop so that a stopped overlay neither keeps its
 * window nor uses a disposed tracker. The loop snapshots _settings once per tick, so changes apply
 * from the next iteration.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using IxleRen.Windows;

namespace IxleRen.Services;

/// <summary>
/// Start, Stop and hotkey registration post their window work through Dispatcher.BeginInvoke, so
/// they can be called from other threads as long as Application.Current exists.
/// </summary>
public static class OverlayService
{
    /// <summary>
    /// The settings are loaded once when the type is first used and loaded again in
    /// InitializeAtStartup. ApplySettings swaps the reference as a whole rather than changing
    /// fields.
    /// </summary>
    private static OverlaySettings _settings = OverlaySettings.Load();
    public static OverlaySettings CurrentSettings => _settings;
    /// <summary>
    /// Both conditions are needed. _isStarted follows the Start and Stop calls, and Enabled is the
    /// saved switch that Toggle and SetDragMode flip.
    /// </summary>
    public static bool IsRunning => _isStarted && _settings.Enabled;
    public static bool IsDragMode { get; private set; }
    
    /// <summary>
    /// Enabling drag mode on a disabled overlay also enables, saves and starts it, raising
    /// OverlayStateChanged with true. Disabling drag mode leaves the overlay running.
    /// </summary>
    public static void SetDragMode(bool enabled)
    {
        IsDragMode = enabled;
        if (enabled && !_settings.Enabled)
        {
            _settings.Enabled = true;
            OverlaySettings.Save(_settings);
            Start();
            ProcessPriorityWatcher.Refresh(false);
            OverlayStateChanged?.Invoke(null, true);
        }
        // Both this call and Start use BeginInvoke at the same default priority, so this callback
        // runs after the queued Start callback and sees the window it creates.
        Application.Current?.Dispatcher.BeginInvoke(() => _window?.SetDragMode(IsDragMode));
    }
    
    /// <summary>
    /// Raised with a null sender and the new Enabled value, but only by Toggle and SetDragMode;
    /// ApplySettings and InitializeAtStartup do not raise it.
    /// </summary>
    public static event EventHandler<bool>? OverlayStateChanged;

    private static OverlayWindow? _window;
    /// <summary>
    /// MinValue makes the first tick pass the 4-second CPU temperature throttle at once.
    /// </summary>
    private static DateTime _lastCpuTempUtc = DateTime.MinValue;
    /// <summary>
    /// Shared 2-second throttle for every WMI and AMD/Intel GPU read in the loop, starting at
    /// MinValue so the first tick reads immediately.
    /// </summary>
    private static DateTime _lastWmiGpuUtc = DateTime.MinValue;
    private static FpsEtwTracker? _fpsTracker;
    /// <summary>
    /// Guards _fpsTracker between Start's dispatcher callback, the telemetry loop and Stop, so none
    /// of them creates or disposes it while another samples it.
    /// </summary>
    private static readonly object _fpsLock = new();
    /// <summary>
    /// Non-null while a loop runs. Start launches a loop only when this is null, and Stop cancels
    /// it, disposes it and sets it back to null.
    /// </summary>
    private static System.Threading.CancellationTokenSource? _loopCts;
    /// <summary>
    /// Zero-size window created once on the UI thread. Its hook receives WM_HOTKEY for the
    /// registered toggle key.
    /// </summary>
    private static HwndSource? _hotkeySink;

    // ---------------------------------------------------------
    // Wiederverwendete Mess-Buffer (CA1814: kein `new` pro Tick mehr)
    // ---------------------------------------------------------
    // CPU-Differenzierung: die Tick-Vorwerte für Gesamt-CPU + Per-Kern.
    private static ulong _prevIdle, _prevKernel, _prevUser;
    /// <summary>
    /// False until ReadCpuPercentNative has stored its first GetSystemTimes sample.
    /// </summary>
    private static bool  _hasCpuPrev;

    // Per-Kern Puffer (max. 64 Kerne laut OverlayService.ReadPerCoreCpuNative).
    private static SystemProcessorPerformanceInfo[] _currCoreBuf = [];
    /// <summary>
    /// Swapped with nothing: after each delta the current records are copied in here, so both
    /// arrays keep their identity across ticks.
    /// </summary>
    private static SystemProcessorPerformanceInfo[] _prevCoreBuf = [];
    /// <summary>
    /// The same array instance is returned on every per-core read and stored in the snapshot, so
    /// its values change on the next per-core read.
    /// </summary>
    private static double[] _coreLoadsCache = [];
    private static bool _hasCorePrev;

    // GPU-Temperaturcache (AmdIntelGpu alle 2 s aktualisiert).
    private static double? _cachedCpuTemp;
    /// <summary>
    /// Last overall GPU percentage from the AMD/Intel reader or WMI, reused between the 2-second
    /// refreshes.
    /// </summary>
    private static double _cachedWmiGpu;
    /// <summary>
    /// Temperature from the AMD/Intel reader, kept between refreshes and null when that reader
    /// returned nothing.
    /// </summary>
    private static double? _cachedAltGpuTemp;
    /// <summary>
    /// Detailed WMI adapter list. The fallback path may replace its first entry in place with
    /// merged AMD/Intel values.
    /// </summary>
    private static OverlayGpuTelemetry[]? _cachedWmiGpus;
    /// <summary>
    /// Last snapshot the loop built. RefreshWindowImmediate uses it so a settings change redraws at
    /// once without waiting for the next tick.
    /// </summary>
    private static OverlayTelemetrySnapshot? _lastSnapshot;
    
    // Ensures Stop() can still cancel even if Start() is called before the async init runs
    private static volatile bool _isStarted;

    // ---------------- native reads (zero GC) ----------------

    [StructLayout(LayoutKind.Sequential)]
    private struct FILETIME { public uint dwLowDateTime; public uint dwHighDateTime; }

    /// <summary>
    /// Five 64-bit times plus InterruptCount and a reserved uint make a 48-byte record.
    /// ReadPerCoreCpuNative divides byte counts by this size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SystemProcessorPerformanceInfo
    {
        /// <summary>
        /// As with GetSystemTimes, KernelTime includes IdleTime, which the per-core formula relies
        /// on.
        /// </summary>
        public long IdleTime, KernelTime, UserTime, DpcTime, InterruptTime;
        public uint InterruptCount;
        private uint _reserved;
    }

    /// <summary>
    /// Counts are in pages, and the nint fields follow the pointer size, so the layout fits both
    /// 32-bit and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PerformanceInformation
    {
        public int Cb;
        public nint CommitTotal, CommitLimit, CommitPeak;
        public nint PhysicalTotal, PhysicalAvailable;
        public nint SystemCache, KernelTotal, KernelPaged, KernelNonpaged;
        public nint PageSize;
        public int HandlesCount, ProcessCount, ThreadCount;
    }

    // NtQuerySystemInformation lässt sich mit einem Zielbuffer rufen, der
    // kürzer ist als die tatsächliche Anzahl verfügbarer Systemklassen-Datensätze.
    // [Out]-Attribut + Param-Name "systemInformation" erlauben das gefahrlose
    // Überschreiben — CA1835 (Memory<T> vs Span<T>) greift hier nicht, weil der
    // Interop-Boundary strikt array-basiert ist.
    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(
        int systemInformationClass,
        [Out] SystemProcessorPerformanceInfo[] systemInformation,
        int systemInformationLength,
        out int returnLength);

    /// <summary>
    /// Returns total idle, kernel and user time across all processors since boot as FILETIME pairs.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out FILETIME idleTime, out FILETIME kernelTime, out FILETIME userTime);

    /// <summary>
    /// Fills PerformanceInformation with page counts and PageSize; the second argument is the
    /// struct size.
    /// </summary>
    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool GetPerformanceInfo(out PerformanceInformation pPerformanceInformation, int cb);

    /// <summary>
    /// Gives whole-system CPU load from two consecutive GetSystemTimes samples. It returns 0 when
    /// the call fails and on the first call, which only stores the baseline. Example: idle +600,
    /// kernel +800, user +200 gives busy 1000 and (1000 − 600) / 1000 = 40 %.
    /// </summary>
    private static double ReadCpuPercentNative()
    {
        if (!GetSystemTimes(out var idle, out var kernel, out var user)) return 0;
        ulong currIdle   = ToUInt64(idle);
        ulong currKernel = ToUInt64(kernel);
        ulong currUser   = ToUInt64(user);

        // Erster Aufruf hat keine Vorgabe → 0 % statt Absolut-Zeit.
        if (!_hasCpuPrev)
        {
            _prevIdle   = currIdle;
            _prevKernel = currKernel;
            _prevUser   = currUser;
            _hasCpuPrev = true;
            return 0;
        }

        // Unsigned subtraction of counters that only grow between ticks.
        ulong idleDelta   = currIdle   - _prevIdle;
        ulong busyDelta   = (currKernel - _prevKernel) + (currUser - _prevUser); // Kernel enthält Idle bereits (Windows-Semantik)

        _prevIdle   = currIdle;
        _prevKernel = currKernel;
        _prevUser   = currUser;

        if (busyDelta == 0) return 0;
        // Math.Min keeps the numerator from going below zero if idle time grew more than busy
        // time; the result is then rounded and clamped to 0..100.
        double v = (double)(busyDelta - Math.Min(busyDelta, idleDelta)) / busyDelta * 100.0;
        return Math.Clamp(Math.Round(v, 0), 0, 100);
    }

    /// <summary>
    /// Joins the two 32-bit halves. For example, high 1 and low 5 give 4294967301.
    /// </summary>
    private static ulong ToUInt64(FILETIME ft)
    {
        return ((ulong)ft.dwHighDateTime << 32) | ft.dwLowDateTime;
    }

    /// <summary>
    /// Converts page counts to bytes with PageSize and returns used and total memory in GiB plus a
    /// whole-number percentage. A failed call or a zero total returns all zeros, which also
    /// prevents division by zero below.
    /// </summary>
    private static (double usedGb, double totalGb, int percent) ReadRamNative()
    {
        if (!GetPerformanceInfo(out var pi, Marshal.SizeOf<PerformanceInformation>()) || pi.PhysicalTotal <= 0)
            return (0, 0, 0);

        long pageSize = pi.PageSize;
        // Example: 4,194,304 pages × 4096 bytes = 16 GiB total; with 2,097,152 pages available,
        // used is 8 GiB and the percentage is 50.
        long totalBytes = pi.PhysicalTotal * pageSize;
        long freeBytes = pi.PhysicalAvailable * pageSize;
        long usedBytes = Math.Max(0, totalBytes - freeBytes);

        const double gib = 1024.0 * 1024.0 * 1024.0;
        double totalGb = totalBytes / gib;
        double usedGb  = usedBytes / gib;
        // Integer division truncates, so 8.6 GiB of 16 GiB (53.75 %) reports 53.
        int    pct     = (int)Math.Clamp(usedBytes * 100 / totalBytes, 0, 100);
        return (usedGb, totalGb, pct);
    }

    /// <summary>
    /// Liefert die Gesamt-Auslastung (0..100) sowie je Logischem Kern den aktuellen
    /// Prozentwert. Nutzt <c>NtQuerySystemInformation(SystemProcessorPerformanceInformation=8)</c>
    /// und hält die letzte Sample-Differenz fest.
    /// </summary>
    private static (double overall, double[] coreLoads) ReadPerCoreCpuNative()
    {
        // Limits the record count to 1..64, which fixes the buffer size passed to the native call.
        int coreCount = Math.Clamp(Environment.ProcessorCount, 1, 64);
        int recordSize = Marshal.SizeOf<SystemProcessorPerformanceInfo>();

        // Buffer einmal allokieren oder bei geänderter Kernzahl ersetzen.
        if (_currCoreBuf.Length != coreCount)
        {
            // The first call always lands here because the arrays start empty. _hasCorePrev is
            // reset because the new previous buffer holds only zeros.
            _currCoreBuf = new SystemProcessorPerformanceInfo[coreCount];
            _prevCoreBuf = new SystemProcessorPerformanceInfo[coreCount];
            _coreLoadsCache = new double[coreCount];
            _hasCorePrev = false;
        }

        // Fills _currCoreBuf with one record per logical processor, up to the buffer length given
        // here.
        int status = NtQuerySystemInformation(
            systemInformationClass: 8,
            systemInformation: _currCoreBuf,
            systemInformationLength: coreCount * recordSize,
            out int returnLength);
        // On a failed query the previous tick's per-core values are returned unchanged, with 0 as
        // the overall value.
        if (status != 0) return (0, _coreLoadsCache);

        // Counts the records actually written. For example, 8 cores × 48 bytes return 384 and give
        // 8. Math.Max(1, …) keeps the average below from dividing by zero.
        int actual = Math.Min(coreCount, Math.Max(1, returnLength / recordSize));

        // Erster Aufruf: Vordatensatz anlegen, zeige 0 % je Kern (kein Delta möglich).
        if (!_hasCorePrev)
        {
            // Only the baseline is stored here, so every core shows whatever the cache already
            // holds (zeros after allocation).
            Array.Copy(_currCoreBuf, _prevCoreBuf, actual);
            _hasCorePrev = true;
            return (0, _coreLoadsCache);
        }

        double sum = 0;
        for (int i = 0; i < actual; i++)
        {
            long idleDelta   = _currCoreBuf[i].IdleTime - _prevCoreBuf[i].IdleTime;
            long kernelDelta = _currCoreBuf[i].KernelTime - _prevCoreBuf[i].KernelTime;
            long userDelta   = _currCoreBuf[i].UserTime - _prevCoreBuf[i].UserTime;
            long busyDelta   = kernelDelta + userDelta;
            // The per-core form of the same rule: kernel already contains idle. Signed longs and
            // the busyDelta > 0 guard make a zero or negative interval read as 0 %.
            double load  = busyDelta > 0 ? (double)(busyDelta - Math.Min(busyDelta, idleDelta)) / busyDelta * 100.0 : 0;
            load         = Math.Clamp(Math.Round(load, 0), 0, 100);
            _coreLoadsCache[i] = load;
            sum += load;
        }

        // Aktuelle Werte als Vorwerte übernehmen (Tick-State ohne neue Allokation).
        Array.Copy(_currCoreBuf, _prevCoreBuf, actual);

        // The overall value is the mean of the rounded per-core loads. For example, 10, 20, 30 and
        // 41 on 4 cores average 25.25, which reports 25.
        return (Math.Clamp(Math.Round(sum / actual, 0), 0, 100), _coreLoadsCache);
    }

    /// <summary>
    /// GPU counter instance names carry "luid_..._phys_N", which groups engines and memory by
    /// adapter. The LUID tells apart adapters that share a phys index, such as an integrated and a
    /// discrete GPU that are both phys_0. Names without it count as one adapter.
    /// </summary>
    private static readonly Regex PhysRegex = new Regex(@"(luid_0x[0-9a-f]+_0x[0-9a-f]+_)?phys_\d+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Queries two WMI performance classes and groups the rows by the PhysRegex match. Rows whose
    /// name does not match share the "" key and merge into one adapter. Utilization adds up the
    /// adapter's 3D engines and is capped at 100, while VRAM keeps the largest DedicatedUsage in
    /// MB. Each query swallows its own failure, so the other can still produce entries.
    /// Temperature, total VRAM, clocks and power stay null for callers to fill.
    /// </summary>
    private static OverlayGpuTelemetry[] ReadWmiGpusDetailed()
    {
        var utilMap = new Dictionary<string, double>();
        var memMap  = new Dictionary<string, double>();

        // 1. Auslastung (3D Engine)
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher("\\\\.\\root\\cimv2", "SELECT UtilizationPercentage, Name FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine");
            using var results = searcher.Get();
            foreach (System.Management.ManagementObject item in results)
            {
                // Disposes each ManagementObject when the loop moves on to the next row.
                using var _ = item;
                string name = item["Name"]?.ToString() ?? "";
                if (!name.Contains("engtype_3D", StringComparison.OrdinalIgnoreCase)) continue;

                string phys = PhysRegex.Match(name).Value;

                if (double.TryParse(item["UtilizationPercentage"]?.ToString(), out double util))
                {
                    utilMap.TryGetValue(phys, out double curr);
                    // Example: two 3D engines at 60 % and 55 % on one adapter give 115, which is
                    // stored as 100.
                    utilMap[phys] = Math.Clamp(curr + util, 0, 100);
                }
            }
        }
        catch { }

        // 2. VRAM Verbrauch (Dedicated Memory)
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher("\\\\.\\root\\cimv2", "SELECT DedicatedUsage, Name FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUAdapterMemory");
            using var results = searcher.Get();
            foreach (System.Management.ManagementObject item in results)
            {
                using var _ = item;
                string name = item["Name"]?.ToString() ?? "";
                string phys = PhysRegex.Match(name).Value;

                if (ulong.TryParse(item["DedicatedUsage"]?.ToString(), out ulong usageBytes))
                {
                    // 1,048,576 bytes per MiB, so 2,147,483,648 bytes show as 2048.
                    double mb = Math.Round(usageBytes / 1048576.0, 0); // Anzeige in MB ohne Nachkommastellen
                    memMap.TryGetValue(phys, out double currMem);
                    // The key starts at 0, so a row that rounds to 0 MB never adds an entry; only
                    // a larger value replaces the stored one.
                    if (mb > currMem) memMap[phys] = mb;
                }
            }
        }
        catch { }

        // The union keeps adapters seen by only one query. Ordinal sorting decides which adapter
        // gets Index 1, 2 and so on.
        var physIds = utilMap.Keys.Union(memMap.Keys).OrderBy(k => k, StringComparer.Ordinal).ToList();
        if (physIds.Count == 0) return Array.Empty<OverlayGpuTelemetry>();

        var gpus = new List<OverlayGpuTelemetry>(physIds.Count);
        for (int i = 0; i < physIds.Count; i++)
        {
            string phys = physIds[i];
            utilMap.TryGetValue(phys, out double u);
            memMap.TryGetValue(phys, out double vram);

            // Index is the 1-based sorted position. VRAM of 0 becomes null, because memMap has no
            // entry for adapters without usage.
            gpus.Add(new OverlayGpuTelemetry(
                Index: i + 1,
                UtilizationPercent: Math.Round(u, 0),
                TempC: null,
                VramUsedMb: vram > 0 ? vram : null,
                VramTotalMb: null,
                CoreClockMhz: null,
                MemClockMhz: null,
                PowerWatts: null));
        }
        return gpus.ToArray();
    }

    /// <summary>
    /// Gives one overall figure by adding up the 3D engines of every adapter, capped at 100. Any
    /// WMI failure returns 0.
    /// </summary>
    private static double ReadWmiGpuPercent()
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher("\\\\.\\root\\cimv2",
                "SELECT UtilizationPercentage, Name FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine");
            double total = 0;
            using var results = searcher.Get();
            foreach (System.Management.ManagementObject item in results)
            {
                using var _ = item;
                string name = item["Name"]?.ToString() ?? "";
                if (!name.Contains("engtype_3D", StringComparison.OrdinalIgnoreCase)) continue;
                if (double.TryParse(item["UtilizationPercentage"]?.ToString(),
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out double v))
                    total += v;
            }
            return Math.Clamp(Math.Round(total, 0), 0, 100);
        }
        catch { return 0; }
    }

    // ---------------------------------------------------------
    // Start / Stop / Toggle
    // ---------------------------------------------------------
    public static void InitializeAtStartup()
    {
        // The hotkey is registered even when the overlay is off, so the key can turn it on later.
        // AutoStartWithTweaker forces Enabled on and saves that.
        _settings = OverlaySettings.Load();
        RegisterConfiguredHotkey();
        if (_settings.AutoStartWithTweaker || _settings.Enabled)
        {
            _settings.Enabled = true;
            OverlaySettings.Save(_settings);
            Start();
        }
    }

    /// <summary>
    /// Saves the settings and re-registers the hotkey, since the key may have changed. It then
    /// starts, redraws or stops the overlay. A change in the FPS fields is applied to the ETW
    /// tracker by the loop on its next tick.
    /// </summary>
    public static void ApplySettings(OverlaySettings settings)
    {
        _settings = settings;
        OverlaySettings.Save(settings);
        RegisterConfiguredHotkey();
        if (settings.Enabled) {
            // With a window already open, only a redraw from the last snapshot is needed; Start
            // would also be a no-op for the parts that exist.
            if (_window is null) Start();
            else RefreshWindowImmediate();
        }
        else Stop();
        ProcessPriorityWatcher.Refresh(false);
    }

    /// <summary>
    /// Also invoked from the hotkey hook on the UI thread. It flips and saves Enabled before
    /// starting or stopping.
    /// </summary>
    public static void Toggle()
    {
        _settings.Enabled = !_settings.Enabled;
        OverlaySettings.Save(_settings);
        if (_settings.Enabled)
            Start();
        else
            Stop();
        ProcessPriorityWatcher.Refresh(false);
        OverlayStateChanged?.Invoke(null, _settings.Enabled);
    }

    /// <summary>
    /// Sets _isStarted at once, so a Stop that arrives before the queued callback makes the
    /// callback return early. The window, tracker and loop are each created only if absent, so
    /// repeated calls are harmless. The loop is launched inside a dispatcher callback, so its
    /// awaits resume on the UI thread's synchronization context; only the Task.Run calls move work
    /// off it.
    /// </summary>
    public static void Start()
    {
        _isStarted = true;
        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_isStarted) return;
            if (_window is null)
            {
                _window = new OverlayWindow();
                _window.Show();
            }
            lock (_fpsLock)
            {
                if (NeedsEtw(_settings) && _fpsTracker is null)
                {
                    _fpsTracker = new FpsEtwTracker();
                    _fpsTracker.Start();
                }
            }
            if (_loopCts is null)
            {
                _loopCts = new System.Threading.CancellationTokenSource();
                // The task is discarded because the loop catches and logs its own per-iteration
                // exceptions.
                _ = TelemetryLoopAsync(_loopCts.Token);
            }
            RefreshWindowImmediate();
        }));
    }

    /// <summary>
    /// Cancels the loop before disposing the tracker under the lock. The loop checks cancellation
    /// inside the same lock, so it cannot sample or recreate the tracker after this. Closing the
    /// window is queued to the dispatcher and skipped if Start has run again by then.
    /// </summary>
    public static void Stop()
    {
        _isStarted = false;
        // Cancel loop first, then dispose tracker so the loop never uses a disposed tracker
        try
        {
            // Exceptions from cancelling or disposing are ignored so that Stop always reaches the
            // tracker and window steps.
            _loopCts?.Cancel();
            _loopCts?.Dispose();
        }
        catch { }
        _loopCts = null;

        lock (_fpsLock)
        {
            try { _fpsTracker?.Dispose(); } catch { }
            _fpsTracker = null;
        }

        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            // Only close the window if Start() hasn't been called again in the meantime
            if (!_isStarted && _window is not null)
            {
                try { _window.Close(); } catch { }
                _window = null;
            }
        }));
    }

    /// <summary>Full shutdown — call only when exiting the application.</summary>
    public static void ShutdownAll()
    {
        // Stop leaves the hotkey sink alive so the key can restart the overlay; only here is the
        // sink removed as well.
        Stop();
        UnregisterHotkeySink();
    }

    /// <summary>
    /// Before the first tick there is no snapshot, so a zero-valued one carrying only the cached
    /// CPU temperature is drawn.
    /// </summary>
    private static void RefreshWindowImmediate()
    {
        if (_window is null) return;
        var snap = _lastSnapshot ?? new OverlayTelemetrySnapshot(0, 0, 0, "", 0, _cachedCpuTemp, 0, null, 0, 0, 0, null, null, null);
        _window.ApplySettingsAndRender(_settings, snap);
        _window.EnsureTopmost();
    }

    /// <summary>
    /// ETW frame tracking is needed only for FPS, frametime, 1 % low or process name, or for the
    /// framerate graph in the TelemetryText style.
    /// </summary>
    private static bool NeedsEtw(OverlaySettings s) =>
        s.ShowFps || s.ShowFrametime || s.ShowOnePercentLow || s.ShowProcessName ||
        (s.VisualStyle == OverlayVisualStyle.TelemetryText && s.ShowFramerateGraph);

    /// <summary>
    /// Each tick updates the ETW tracker to match the settings, reads CPU, RAM, GPU and
    /// temperatures as enabled, builds a snapshot, and awaits its render on the dispatcher before
    /// sleeping. The slow readers are throttled by timestamps and reuse cached values in between.
    /// </summary>
    private static async Task TelemetryLoopAsync(System.Threading.CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // One settings reference per iteration, so a concurrent ApplySettings cannot mix old
            // and new flags within a tick or within its delay.
            var cfg = _settings;
            try
            {
                bool needFps = NeedsEtw(cfg);

                // Start/stop ETW trace lazily based on whether FPS is needed.
                // The lock keeps Stop() from disposing the tracker mid-call.
                FpsEtwTracker.FrameMetrics fpsSnap;
                lock (_fpsLock)
                {
                    // Stop cancels before taking this lock, so a loop that enters after Stop
                    // breaks here instead of creating a new tracker.
                    if (ct.IsCancellationRequested) break;
                    if (needFps && _fpsTracker is null)
                    {
                        _fpsTracker = new FpsEtwTracker();
                        _fpsTracker.Start();
                    }
                    else if (!needFps && _fpsTracker is not null)
                    {
                        _fpsTracker.Dispose();
                        _fpsTracker = null;
                    }

                    fpsSnap = _fpsTracker is not null
                        ? _fpsTracker.Sample()
                        : new FpsEtwTracker.FrameMetrics(0, 0, 0, string.Empty);
                }

                // Per-core CPU, detailed GPU lists and the framerate history are all gated on the
                // TelemetryText style.
                bool needPerCore = cfg.VisualStyle == OverlayVisualStyle.TelemetryText;

                double cpu        = 0;
                double[]? perCoreCpu = null;
                // The two CPU readers keep separate baselines. After a switch between them, the
                // first value covers the whole time since the chosen reader last ran.
                if (needPerCore && cfg.ShowCpu && cfg.ShowPerCoreCpu)
                {
                    var (overall, cores) = ReadPerCoreCpuNative();
                    cpu = overall;
                    perCoreCpu = cores;
                }
                else if (cfg.ShowCpu)
                {
                    cpu = ReadCpuPercentNative();
                }

                double ramUsedGb  = 0, ramTotalGb = 0;
                int    ramPct     = 0;
                if (cfg.ShowRam)
                {
                    (ramUsedGb, ramTotalGb, ramPct) = ReadRamNative();
                }

                double gpu   = 0;
                double? gpuTemp = null;
                OverlayGpuTelemetry[]? gpus = null;
                // The detailed path only applies in TelemetryText with ShowDetailedGpu and at
                // least one GPU field shown.
                bool useDetailedGpu = needPerCore && cfg.ShowDetailedGpu && (cfg.ShowGpu || cfg.ShowGpuTemp);

                if (cfg.ShowGpu || cfg.ShowGpuTemp)
                {
                    if (useDetailedGpu)
                    {
                        // Detailed list (NVML)
                        var nvidiaGpus = NvmlGpuReader.TryReadAll();
                        // The headline GPU value and temperature come from the first NVML device,
                        // whatever else is listed.
                        if (nvidiaGpus.Count > 0)
                        {
                            gpu   = nvidiaGpus[0].UtilizationPercent;
                            gpuTemp = nvidiaGpus[0].TemperatureCelsius;
                            
                            var list = new List<OverlayGpuTelemetry>(nvidiaGpus.Count + 1);

                            // WMI is read at most every 2 s, and the list is reused between reads.
                            if ((DateTime.UtcNow - _lastWmiGpuUtc).TotalSeconds >= 2.0)
                            {
                                _lastWmiGpuUtc = DateTime.UtcNow;
                                _cachedWmiGpus = await Task.Run(ReadWmiGpusDetailed, ct);
                            }
                            
                            // Example: 3 WMI adapters and 1 NVML device give wmiCount 2, so the
                            // first two sorted WMI entries are added and renumbered ahead of the
                            // NVML entries.
                            if (_cachedWmiGpus is not null && _cachedWmiGpus.Length > 1)
                            {
                                // WMI GPUs (iGPUs)
                                int wmiCount = _cachedWmiGpus.Length - nvidiaGpus.Count;
                                for (int i = 0; i < wmiCount; i++)
                                {
                                    var wmi = _cachedWmiGpus[i];
                                    list.Add(wmi with { Index = list.Count + 1 });
                                }
                            }

                            // NVML sizes are in GB and shown in MB: 8 GB becomes 8192. Zero
                            // temperature or VRAM turns into null.
                            foreach (var n in nvidiaGpus)
                            {
                                list.Add(new OverlayGpuTelemetry(
                                    Index: list.Count + 1,
                                    UtilizationPercent: n.UtilizationPercent,
                                    TempC: n.TemperatureCelsius > 0 ? n.TemperatureCelsius : null,
                                    VramUsedMb: n.VramUsedGb > 0 ? Math.Round(n.VramUsedGb * 1024, 0) : null,
                                    VramTotalMb: n.VramTotalGb > 0 ? Math.Round(n.VramTotalGb * 1024, 0) : null,
                                    CoreClockMhz: n.CoreClockMhz,
                                    MemClockMhz: n.MemClockMhz,
                                    PowerWatts: n.PowerWatts));
                            }
                            gpus = list.ToArray();
                        }
                        else
                        {
                            // Fallback: WMI/HWMon komplett
                            if ((DateTime.UtcNow - _lastWmiGpuUtc).TotalSeconds >= 2.0)
                            {
                                // On the no-NVML path, the WMI list and the AMD/Intel reader
                                // refresh together on the same 2-second throttle.
                                _lastWmiGpuUtc = DateTime.UtcNow;
                                _cachedWmiGpus = await Task.Run(ReadWmiGpusDetailed, ct);
                                
                                // Merges into the first WMI entry: a non-zero WMI utilization is
                                // kept, otherwise the reader's is used, and the reader's
                                // temperature, clocks and power replace WMI values when they are
                                // present.
                                var amdIntelGpu = await Task.Run(AmdIntelGpuReader.TryRead, ct);
                                if (amdIntelGpu != null)
                                {
                                    _cachedAltGpuTemp = amdIntelGpu.TemperatureCelsius;
                                    // Set temp/util on first GPU
                                    if (_cachedWmiGpus.Length > 0)
                                    {
                                        var g = _cachedWmiGpus[0];
                                        _cachedWmiGpus[0] = g with {
                                            UtilizationPercent = g.UtilizationPercent > 0 ? g.UtilizationPercent : (amdIntelGpu.UtilizationPercent ?? 0),
                                            TempC = amdIntelGpu.TemperatureCelsius ?? g.TempC,
                                            CoreClockMhz = amdIntelGpu.CoreClockMhz ?? g.CoreClockMhz,
                                            MemClockMhz = amdIntelGpu.MemClockMhz ?? g.MemClockMhz,
                                            PowerWatts = amdIntelGpu.PowerWatts ?? g.PowerWatts
                                        };
                                    }
                                    else
                                    {
                                        // With no WMI adapters, the reader alone supplies a single
                                        // entry with Index 1.
                                        _cachedWmiGpus = new[] {
                                            new OverlayGpuTelemetry(1, amdIntelGpu.UtilizationPercent ?? 0, amdIntelGpu.TemperatureCelsius, null, null, amdIntelGpu.CoreClockMhz, amdIntelGpu.MemClockMhz, amdIntelGpu.PowerWatts)
                                        };
                                    }
                                }
                                // The overall GPU value follows the first entry, after any merge.
                                _cachedWmiGpu = _cachedWmiGpus.Length > 0 ? _cachedWmiGpus[0].UtilizationPercent : 0;
                            }
                            // Between refreshes these cached values are shown unchanged.
                            gpu = _cachedWmiGpu;
                            gpuTemp = _cachedAltGpuTemp;
                            gpus = _cachedWmiGpus;
                        }
                    }
                    else
                    {
                        // One GPU from the readers
                        var nvidiaGpu = NvmlGpuReader.TryRead();
                        // Single-GPU path: NVML is queried every tick; the other readers only when
                        // it finds nothing.
                        if (nvidiaGpu is not null)
                        {
                            gpu   = nvidiaGpu.UtilizationPercent;
                            gpuTemp = nvidiaGpu.TemperatureCelsius;
                        }
                        else
                        {
                            // The AMD/Intel utilization is preferred and the WMI total is used
                            // only when it is null. With ShowGpu off the value is 0, and the WMI
                            // query is skipped.
                            if ((DateTime.UtcNow - _lastWmiGpuUtc).TotalSeconds >= 2.0)
                            {
                                _lastWmiGpuUtc = DateTime.UtcNow;
                                var amdIntelGpu = await Task.Run(AmdIntelGpuReader.TryRead, ct);
                                _cachedAltGpuTemp = amdIntelGpu?.TemperatureCelsius;
                                _cachedWmiGpu = cfg.ShowGpu
                                    ? (amdIntelGpu?.UtilizationPercent ?? await Task.Run(ReadWmiGpuPercent, ct))
                                    : 0;
                            }
                            gpu = _cachedWmiGpu;
                            gpuTemp = _cachedAltGpuTemp;
                        }
                    }
                }

                // CPU temperature is refreshed at most every 4 s. The cached value remains when
                // the option is turned off, but the snapshot below then carries null.
                if (cfg.ShowCpuTemp && (DateTime.UtcNow - _lastCpuTempUtc).TotalSeconds >= 4.0)
                {
                    _lastCpuTempUtc = DateTime.UtcNow;
                    _cachedCpuTemp = await MonitoringService.GetCpuTemperatureAsync();
                }

                // Temperatures are included only when their Show flags are set, and the framerate
                // history only for the TelemetryText graph.
                var snap = new OverlayTelemetrySnapshot(
                    Fps: fpsSnap.Fps,
                    FrametimeMs: fpsSnap.FrametimeMs,
                    Low1PercentFps: fpsSnap.Low1PercentFps,
                    ProcessName: fpsSnap.ProcessName,
                    CpuPercent: cpu,
                    CpuTempC: cfg.ShowCpuTemp ? _cachedCpuTemp : null,
                    GpuPercent: gpu,
                    GpuTempC: cfg.ShowGpuTemp ? gpuTemp : null,
                    RamUsedGb: ramUsedGb,
                    RamTotalGb: ramTotalGb,
                    RamPercent: ramPct,
                    CpuCoreLoads: perCoreCpu,
                    GpuDetails: gpus,
                    FramerateHistory: needPerCore && cfg.ShowFramerateGraph ? fpsSnap.FramerateHistory : null);

                // Stored before rendering so RefreshWindowImmediate can redraw it on a settings
                // change.
                _lastSnapshot = snap;

                // Rendering at Background priority is awaited, so the delay starts after the
                // window has been updated. The callback checks _window and Enabled again because
                // Stop may have run since the snapshot was built.
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher is not null && !ct.IsCancellationRequested)
                    await dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        if (_window is not null && _settings.Enabled)
                        {
                            _window.ApplySettingsAndRender(_settings, snap);
                            _window.EnsureTopmost();
                        }
                    }));
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // Any other failure is logged and the loop continues with the next tick;
                // cancellation, including from Task.Run with ct, ends it.
                AppLogger.Warn("Overlay", "TelemetryLoop iteration failed", ex);
            }

            try
            {
                // Example: 200 ms becomes 400, and 5000 ms becomes 3000.
                int delay = Math.Clamp(cfg.RefreshIntervalMs, 400, 3000);
                await Task.Delay(delay, ct);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Runs on the dispatcher so the sink is created on the UI thread. The previous registration is
    /// removed first so the same ID can be registered again. An unrecognized key string leaves no
    /// hotkey registered. MOD_NOREPEAT keeps a held key from toggling again on auto-repeat.
    /// </summary>
    private static void RegisterConfiguredHotkey()
    {
        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            EnsureHotkeySink();
            if (_hotkeySink is null) return;
            UnregisterHotKey(_hotkeySink.Handle, HOTKEY_ID);
            var hotkey = ParseHotkey(_settings.Hotkey);
            if (hotkey.vk == 0) return;
            RegisterHotKey(_hotkeySink.Handle, HOTKEY_ID, hotkey.modifiers | MOD_NOREPEAT, hotkey.vk);
        }));
    }

    private static void EnsureHotkeySink()
    {
        if (_hotkeySink is not null) return;
        // Width, height and style 0 give an invisible window whose only use is to receive
        // WM_HOTKEY through the hook.
        _hotkeySink = new HwndSource(new HwndSourceParameters("G-Score OverlayHotkey") { Width = 0, Height = 0, WindowStyle = 0 });
        _hotkeySink.AddHook(HotkeyWndProc);
    }

    /// <summary>
    /// Unregisters the key, removes the hook and disposes the window, ignoring errors, so a later
    /// EnsureHotkeySink would create a fresh sink.
    /// </summary>
    private static void UnregisterHotkeySink()
    {
        try
        {
            if (_hotkeySink is not null)
            {
                UnregisterHotKey(_hotkeySink.Handle, HOTKEY_ID);
                _hotkeySink.RemoveHook(HotkeyWndProc);
                _hotkeySink.Dispose();
                _hotkeySink = null;
            }
        }
        catch { }
    }

    /// <summary>
    /// Only WM_HOTKEY with this class's ID is marked handled and toggles the overlay; every message
    /// returns zero.
    /// </summary>
    private static IntPtr HotkeyWndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY && wParam.ToInt32() == HOTKEY_ID)
        {
            handled = true;
            Toggle();
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// A null setting means F9. Matching is trimmed and case-insensitive, so " ctrl+shift+o "
    /// yields MOD_CONTROL | MOD_SHIFT with virtual key 0x4F (O). Unknown strings return (0, 0).
    /// </summary>
    private static (uint modifiers, uint vk) ParseHotkey(string? hotkey)
    {
        return (hotkey ?? "F9").Trim().ToUpperInvariant() switch
        {
            "F8" => (0, 0x77),
            "F9" => (0, 0x78),
            "F10" => (0, 0x79),
            "F11" => (0, 0x7A),
            "ALT+O" => (MOD_ALT, 0x4F),
            "CTRL+SHIFT+O" => (MOD_CONTROL | MOD_SHIFT, 0x4F),
            _ => (0, 0)
        };
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    /// <summary>
    /// Windows message sent to the registering window when the hotkey is pressed.
    /// </summary>
    private const int WM_HOTKEY = 0x0312;
    /// <summary>
    /// The ID passed to RegisterHotKey and UnregisterHotKey and matched in HotkeyWndProc.
    /// </summary>
    private const int HOTKEY_ID = 0x494F;
    /// <summary>
    /// Win32 modifier flags for RegisterHotKey, combined with bitwise OR.
    /// </summary>
    private const uint MOD_ALT = 0x0001, MOD_CONTROL = 0x0002, MOD_SHIFT = 0x0004, MOD_NOREPEAT = 0x4000;
}
