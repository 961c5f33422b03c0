using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace IxleRen.Services;

/// <summary>
/// In-process ETW consumer for the in-game overlay.
///
/// Subscribes to three providers that see swap-chain presents on Windows:
///
///   * DXGI Present     (CA11C036-0102-4A2D-A6AD-F03CFED5D3C9)
///   * Direct3D 9 Present (783ACA0A-790E-4D7F-8451-AA850511C6B9)
///   * DxgKrnl          (802EC45A-1E99-4B83-9920-87C98277BA9D) — fallback only
///
/// Events are filtered on EVENT_RECORD.EventHeader.ProcessId so that only the
/// process owning the foreground window is measured.
///
/// We maintain a per-stream ring buffer of QPC timestamps of recent
/// presents and compute FPS / frametime / 1% low by differencing.
///
/// Implemented as a single unmanaged ProcessTrace() loop on a background
/// thread (no Tdh* NuGet dependency, just a handful of advapi32 P/Invokes).
/// </summary>
public sealed class FpsEtwTracker : IDisposable
{
    private static readonly Guid DxgiProvider = new("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9");
    private static readonly Guid D3d9Provider = new("783ACA0A-790E-4D7F-8451-AA850511C6B9");
    private static readonly Guid DxgKrnlProvider = new("802EC45A-1E99-4B83-9920-87C98277BA9D");

    private const string SessionName = "IxleRenOverlayTrace";
    private const uint EVENT_TRACE_REAL_TIME_MODE = 0x00000100;
    private const uint EVENT_TRACE_CONTROL_STOP = 1;
    private const uint EVENT_CONTROL_CODE_ENABLE_PROVIDER = 1;
    private const uint PROCESS_TRACE_MODE_REAL_TIME = 0x00000100;
    private const uint PROCESS_TRACE_MODE_EVENT_RECORD = 0x10000000;
    private const ulong INVALID_TRACE_HANDLE = ulong.MaxValue;
    private const uint WNODE_FLAG_TRACED_GUID = 0x00020000;
    private const uint DXGI_PRESENT_TEST = 0x00000001; // don't display flip preview frames
    private long _lastDxgiOrD3d9Tick;

    private enum StreamKind : byte { Dxgi = 1, D3d9 = 2, DxgKrnl = 3 }

    private readonly object _sync = new();

    // Per-stream ring buffer of event timestamps. The ETW callback thread writes
    // into the ring; Sample() reads a snapshot under the same lock.
    private readonly Dictionary<StreamKey, PresentStream> _streams = new();

    // Pid of the foreground process currently being measured. Switches when
    // the user alt-tabs or clicks to a different window.
    private volatile uint _targetPid;
    private string _targetProcessName = string.Empty;
    private readonly uint _selfPid = (uint)Environment.ProcessId;

    // ETW real-time session handles
    private ulong _sessionHandle;
    private ulong _traceHandle = INVALID_TRACE_HANDLE;
    private Thread? _traceThread;
    private volatile bool _running;
    private EventRecordCallback? _callbackKeepAlive;
    private nint _logfileBuffer;

    /// <summary>
    /// Start the ETW session and trace consumer thread. Idempotent: returns
    /// true if a session is already running.
    /// </summary>
    public bool Start()
    {
        // Start returns early while a consumer is running, so a second call never opens a second
        // session.
        if (_running) return true;

        try
        {
            // Tear down any prior session that didn't shut down cleanly
            // (e.g. process crash mid-run leaked the session).
            StopExistingSession();

            // Allocate session properties; kernel writes the session handle out
            int propsSize = Marshal.SizeOf<EVENT_TRACE_PROPERTIES>() + (SessionName.Length + 2) * 2;
            nint props = Marshal.AllocHGlobal(propsSize);
            try
            {
                // Fields not set below must reach the native call as zero.
                ZeroMemory(props, propsSize);
                var p = new EVENT_TRACE_PROPERTIES
                {
                    Wnode = new WNODE_HEADER
                    {
                        BufferSize = (uint)propsSize,
                        Guid = Guid.NewGuid(),
                        ClientContext = 1, // EVENT_TRACE_CLOCK_QPC
                        Flags = WNODE_FLAG_TRACED_GUID
                    },
                    BufferSize = 64, // KB per buffer
                    MinimumBuffers = 2,
                    MaximumBuffers = 16,
                    LogFileMode = EVENT_TRACE_REAL_TIME_MODE,
                    FlushTimer = 1,
                    LoggerNameOffset = (uint)Marshal.SizeOf<EVENT_TRACE_PROPERTIES>()
                };
                Marshal.StructureToPtr(p, props, false);

                uint rc = StartTraceW(out _sessionHandle, SessionName, props);
                if (rc != 0) return false;
            }
            finally
            {
                // The properties buffer is needed only during StartTraceW and is freed on both
                // paths.
                Marshal.FreeHGlobal(props);
            }

            // Enable the three providers (levels: 5 = verbose, 4 = information).
            var dxgiProvider = DxgiProvider;
            EnableTraceEx2(_sessionHandle, ref dxgiProvider, EVENT_CONTROL_CODE_ENABLE_PROVIDER,
                5, 0x8000000000000002,
                0, 0, nint.Zero);
            var d3d9Provider = D3d9Provider;
            EnableTraceEx2(_sessionHandle, ref d3d9Provider, EVENT_CONTROL_CODE_ENABLE_PROVIDER,
                5, ulong.MaxValue,
                0, 0, nint.Zero);
            var dxgKrnlProvider = DxgKrnlProvider;
            EnableTraceEx2(_sessionHandle, ref dxgKrnlProvider, EVENT_CONTROL_CODE_ENABLE_PROVIDER,
                4, 0x8000000,
                0, 0, nint.Zero);

            return StartTraceLoop();
        }
        catch (Exception ex)
        {
            AppLogger.Warn("FpsEtw", $"Failed to start ETW session: {ex.Message}");
            // Dispose resets the handles and stops the named session, so a later Start can try
            // again from scratch.
            Dispose();
            return false;
        }
    }

    private bool StartTraceLoop()
    {
        // Keep delegate alive so the GC doesn't collect it under the kernel
        _callbackKeepAlive = OnEventRecord;
        var logfile = new EVENT_TRACE_LOGFILEW
        {
            LoggerName = Marshal.StringToHGlobalUni(SessionName),
            ProcessTraceMode = PROCESS_TRACE_MODE_REAL_TIME | PROCESS_TRACE_MODE_EVENT_RECORD,
            EventRecordCallback = Marshal.GetFunctionPointerForDelegate(_callbackKeepAlive)
        };

        int logfileSize = Marshal.SizeOf<EVENT_TRACE_LOGFILEW>();
        _logfileBuffer = Marshal.AllocHGlobal(logfileSize);
        Marshal.StructureToPtr(logfile, _logfileBuffer, false);

        // Open the trace consumer handle; the natural pattern is for the trace
        // consumer to call OpenTraceW with the same logger name we passed to
        // StartTraceW (i.e. attach to the existing real-time session).
        _traceHandle = OpenTraceW(_logfileBuffer);
        // The logger name string is freed right after OpenTraceW. _logfileBuffer itself stays
        // allocated until Dispose.
        Marshal.FreeHGlobal(logfile.LoggerName);

        // Both the all-ones handle and 0 are treated as an open failure. Dispose then stops the
        // started session and frees the logfile buffer.
        if (_traceHandle == INVALID_TRACE_HANDLE || _traceHandle == 0)
        {
            Dispose();
            return false;
        }

        _running = true;
        _traceThread = new Thread(() =>
        {
            // ProcessTrace blocks this thread and delivers every event through OnEventRecord. It
            // returns once Dispose closes the trace handle.
            try { ProcessTrace(new[] { _traceHandle }, 1, nint.Zero, nint.Zero); }
            catch { /* handle closed */ }
        })
        {
            IsBackground = true,
            Name = "G-Score OverlayEtw",
            Priority = ThreadPriority.BelowNormal // don't steal time from games
        };
        _traceThread.Start();
        return true;
    }

    /// <summary>
    /// Callback invoked by ProcessTrace for each event on the consumer thread.
    /// Drops events that don't belong to the target pid and appends the rest
    /// to the ring buffer of their stream.
    ///
    /// DxgKrnl events are only used when DXGI + D3d9 have been silent
    /// for more than 2 s.
    /// </summary>
    private void OnEventRecord(ref EVENT_RECORD record)
    {
        // Events still delivered after Dispose cleared _running are dropped here.
        if (!_running) return;

        // If anything goes wrong we silently drop the event — a single missed
        // sample just produces a gap in the FPS ring buffer.
        uint pid = record.EventHeader.ProcessId;
        // _targetPid starts at 0 and pid 0 is rejected, so nothing is recorded until
        // UpdateForegroundTarget has picked a process.
        if (pid == 0 || pid != _targetPid) return;

        var providerId = record.EventHeader.ProviderId;
        ushort eventId = record.EventHeader.EventDescriptor.Id;
        long qpcTick = record.EventHeader.TimeStamp;
        // Header timestamps are QPC ticks because ClientContext is 1 at session start. That is the
        // same clock as Stopwatch.GetTimestamp, so the fallback and the comparisons in Sample
        // share one time base.
        if (qpcTick <= 0) qpcTick = Stopwatch.GetTimestamp();

        StreamKind streamKind;
        // Parse user data into a swap-chain key (when available) so we keep independent
        // swap chains separate. A game that presents a UI/HUD swap chain and a scene
        // swap chain at the same time gets two independent streams, neither of which
        // drops the other.
        ulong swapChainKey = 0;

        if (providerId == DxgiProvider && eventId == 42)
        {
            streamKind = StreamKind.Dxgi;
            // Pointer width comes from the event header, not from this process, because the
            // presenting process may be 32-bit while the overlay is 64-bit. The swap-chain pointer
            // is then 4 bytes, not 8.
            bool is32bit = (record.EventHeader.Flags & 0x20) != 0; // EVENT_HEADER_FLAG_32_BIT_HEADER
            int idSize = is32bit ? sizeof(uint) : sizeof(ulong);
            if (record.UserData != nint.Zero && record.UserDataLength >= idSize)
            {
                // DxgiPresent payload: first field is the swap chain pointer
                swapChainKey = is32bit
                    ? (uint)Marshal.ReadInt32(record.UserData)
                    : (ulong)Marshal.ReadInt64(record.UserData);
                // Skip DXGI_PRESENT_TEST frames — they are never displayed.
                if (record.UserDataLength >= idSize + sizeof(uint) &&
                    (Marshal.ReadInt32(record.UserData, idSize) & DXGI_PRESENT_TEST) != 0)
                    return;
            }
            _lastDxgiOrD3d9Tick = qpcTick;
        }
        else if (providerId == D3d9Provider && eventId == 1)
        {
            streamKind = StreamKind.D3d9;
            bool is32bit = (record.EventHeader.Flags & 0x20) != 0; // EVENT_HEADER_FLAG_32_BIT_HEADER
            int idSize = is32bit ? sizeof(uint) : sizeof(ulong);
            if (record.UserData != nint.Zero && record.UserDataLength >= idSize)
            {
                swapChainKey = is32bit
                    ? (uint)Marshal.ReadInt32(record.UserData)
                    : (ulong)Marshal.ReadInt64(record.UserData);
            }
            _lastDxgiOrD3d9Tick = qpcTick;
        }
        else if (providerId == DxgKrnlProvider && eventId == 184)
        {
            // If DXGI or D3d9 has been active recently (within 2 s),
            // skip — their per-event parsing is more reliable.
            if (qpcTick - _lastDxgiOrD3d9Tick <= Stopwatch.Frequency * 2)
                return;
            streamKind = StreamKind.DxgKrnl;
        }
        else
        {
            return;
        }

        // A zero swap-chain key (no payload, or a DxgKrnl event) falls back to the emitting thread
        // id, so streams from one thread still stay apart from other threads.
        ulong key = swapChainKey != 0 ? swapChainKey : (ulong)record.EventHeader.ThreadId;
        var compound = new StreamKey(streamKind, key);

        lock (_sync)
        {
            if (!_streams.TryGetValue(compound, out var stream))
            {
                // The dictionary is capped at 16 streams. Streams idle for more than 3 s are
                // pruned first; if all 16 are still recent, the new stream's event is dropped
                // rather than growing the map.
                if (_streams.Count >= 16)
                    PruneStaleStreams(qpcTick);
                if (_streams.Count >= 16)
                    return;
                stream = new PresentStream();
                _streams[compound] = stream;
            }
            stream.Push(qpcTick);
        }
    }

    private void PruneStaleStreams(long nowTick)
    {
        // Pruning uses a 3 s idle limit, longer than the 2 s staleness check in Sample.
        long staleThreshold = Stopwatch.Frequency * 3;
        List<StreamKey>? toRemove = null;
        foreach (var kvp in _streams)
        {
            if (nowTick - kvp.Value.LastTick > staleThreshold)
            {
                (toRemove ??= new()).Add(kvp.Key);
            }
        }
        if (toRemove != null)
            foreach (var k in toRemove)
                _streams.Remove(k);
    }

    /// <summary>
    /// Take a snapshot of recent frames of the busiest live stream and compute
    /// FPS / frametime over the latest 1-second window and the 1% low over the
    /// latest 2 seconds. Returns (0, 0, 0) when no recent frames are observed.
    /// </summary>
    public FrameMetrics Sample()
    {
        UpdateForegroundTarget();
        long now = Stopwatch.GetTimestamp();
        long staleThreshold = Stopwatch.Frequency * 2;  // 2 s stale → worth displaying
        long windowThreshold = Stopwatch.Frequency;      // 1 s measurement window
        long slicerThreshold = Stopwatch.Frequency * 2; // 2 s slicer window for 1% low
        double ticksPerMs = 1000.0 / Stopwatch.Frequency;

        // _sync guards only the state-snapshot phase. All post-processing
        // (sorting, frametime diffing, histogram, 1% low) runs off the
        // captured local arrays so the ETW callback thread isn't blocked
        // while we burn CPU doing maths.
        long[]? bestSnapshot = null;
        int bestCount = 0;

        // Set when a live DXGI or D3d9 stream exists; DxgKrnl streams are
        // then left out of the selection.
        bool hasDxgiOrD3d9Traffic = false;

        lock (_sync)
        {
            PresentStream? bestStream = null;
            int bestWindowCount = -1;

            foreach (var kvp in _streams)
            {
                // Streams need at least two timestamps and an event within the last 2 s to count
                // as live.
                bool live = now - kvp.Value.LastTick <= staleThreshold
                         && kvp.Value.Count >= 2
                         && kvp.Key.Kind is StreamKind.Dxgi or StreamKind.D3d9;
                if (live) { hasDxgiOrD3d9Traffic = true; break; }
            }

            foreach (var kvp in _streams)
            {
                var stream = kvp.Value;
                if (stream.Count < 2) continue;
                if (now - stream.LastTick > staleThreshold)
                    continue; // stale (idle, no current frames)
                if (hasDxgiOrD3d9Traffic && kvp.Key.Kind == StreamKind.DxgKrnl)
                    continue; // DxgKrnl events must not compete with DXGI/D3d9 frames

                // Count events in the last 1 s of the ring.
                // Anchoring at the ring max (not wall clock) keeps the window
                // populated even after the source pauses.
                long anchor = stream.LastTick - windowThreshold;
                int windowEventCount = 0;
                for (int i = 0; i < stream.Count; i++)
                    if (stream.Timestamps[i] >= anchor) windowEventCount++;
                // Strict comparison keeps the first stream seen when window counts tie.
                if (windowEventCount > bestWindowCount)
                {
                    bestWindowCount = windowEventCount;
                    bestStream = stream;
                }
            }

            if (bestStream != null)
            {
                bestCount = bestStream.Count;
                // A full ring starts at Head; a partly filled one starts at 0 because nothing has
                // wrapped yet.
                int head = bestCount == bestStream.Timestamps.Length ? bestStream.Head : 0;
                bestSnapshot = new long[bestCount];
                for (int i = 0; i < bestCount; i++)
                    bestSnapshot[i] = bestStream.Timestamps[(head + i) % bestStream.Timestamps.Length];
            }
        }

        if (bestSnapshot == null || bestCount < 2)
            return new FrameMetrics(0, 0, 0, _targetProcessName);

        // Sort
        Array.Sort(bestSnapshot, 0, bestCount);

        // Discard any events that landed before the slicer window. Their
        // inter-frame gap back to the source's prior event is unbounded
        // (cold start when the HUD first catches the stream, or a
        // long pause). Trim first, keeping at least two events.
        long slicerAnchor = bestSnapshot[bestCount - 1] - slicerThreshold;
        int slicerStart = 0;
        while (slicerStart < bestCount - 2 && bestSnapshot[slicerStart] < slicerAnchor) slicerStart++;

        // Coalesce sub-200 μs event gaps — bursts of back-to-back events
        // would otherwise pollute the frametimes.
        double minGapTicks = 0.2 / ticksPerMs;
        var filtered = new List<long>(bestCount - slicerStart);
        filtered.Add(bestSnapshot[slicerStart]);
        for (int i = slicerStart + 1; i < bestCount; i++)
        {
            // Compare against the last kept event.
            if (bestSnapshot[i] - filtered[filtered.Count - 1] >= minGapTicks)
                filtered.Add(bestSnapshot[i]);
        }
        if (filtered.Count < 2)
            return new FrameMetrics(0, 0, 0, _targetProcessName);

        // Compute frametimes between consecutive timestamps
        int numFrames = filtered.Count - 1;
        var frametimesMs = new double[numFrames];
        for (int i = 0; i < numFrames; i++)
            frametimesMs[i] = (filtered[i + 1] - filtered[i]) * ticksPerMs;

        // FPS over the 1-second window (frames whose timestamp >= last - 1s)
        long windowStart = filtered[filtered.Count - 1] - windowThreshold;
        int idx = filtered.Count - 2;
        while (idx > 0 && filtered[idx] > windowStart) idx--;
        int windowCount = filtered.Count - 1 - idx;
        double windowMs = (filtered[filtered.Count - 1] - filtered[idx]) * ticksPerMs;
        // Example: 60 intervals spanning 1000 ms give 16.7 ms and 60 fps. Spans of 0.1 ms or less
        // fall back to the newest single frametime.
        double avgFrametime = windowCount > 0 && windowMs > 0.1
            ? (windowMs / windowCount)
            : frametimesMs[^1];
        // Frametimes of 0.05 ms or less report 0 fps instead of dividing by a near-zero value.
        double averageFps = avgFrametime > 0.05 ? 1000.0 / avgFrametime : 0;

        // Framerate history for the HUD background sparkline, built from the
        // frametimes in their original order.
        int maxBars = Math.Min(numFrames, 44);
        var framerateHistory = new double[maxBars];
        for (int bi = 0; bi < maxBars; bi++)
        {
            int from = (int)Math.Floor((double)bi * numFrames / maxBars);
            int to = (int)Math.Floor((double)(bi + 1) * numFrames / maxBars);
            if (to <= from) to = from + 1;
            double totalMs = 0;
            for (int j = from; j < to && j < numFrames; j++)
                totalMs += frametimesMs[j];
            double avgMsForSlice = totalMs / Math.Max(1, (to - from));
            framerateHistory[bi] = avgMsForSlice > 0.05 ? Math.Round(1000.0 / avgMsForSlice, 1) : 0;
        }

        // 1% low = FPS at the 99th-percentile frametime of the sliced frames.
        Array.Sort(frametimesMs);
        // Example: 120 frames give ceil(118.8) - 1 = 118, the second-longest frametime. One frame
        // gives index 0. The clamp keeps the index inside the array.
        int p99Idx = Math.Clamp((int)Math.Ceiling(numFrames * 0.99) - 1, 0, numFrames - 1);
        double low1pct = frametimesMs[p99Idx];
        // A frametime of 0.05 ms or less falls back to the average fps.
        double low1pctFps = low1pct > 0.05 ? 1000.0 / low1pct : averageFps;

        return new FrameMetrics(
            Fps: Math.Round(averageFps, 0),
            FrametimeMs: Math.Round(avgFrametime, 1),
            Low1PercentFps: Math.Round(low1pctFps, 0),
            ProcessName: _targetProcessName,
            FramerateHistory: framerateHistory
        );
    }

    /// <summary>
    /// Snap _targetPid to whichever process currently owns foreground.
    /// Called at the top of every Sample so the HUD tracks the user's window
    /// of focus even if they alt-tab away from the old game. Filters out
    /// system processes that briefly own foreground (SearchHost,
    /// ShellExperienceHost) so the HUD doesn't lose the game.
    /// </summary>
    private void UpdateForegroundTarget()
    {
        try
        {
            nint hWnd = GetForegroundWindow();
            if (hWnd == nint.Zero) return;
            GetWindowThreadProcessId(hWnd, out uint pid);
            // The overlay's own pid is ignored so focusing the HUD keeps the game as target. An
            // unchanged pid returns early so its streams are kept.
            if (pid == 0 || pid == _selfPid || pid == _targetPid) return;
            string procName = string.Empty;
            // If the process has already exited, the lookup throws and the previous target stays.
            try { using var proc = Process.GetProcessById((int)pid); procName = proc.ProcessName + ".exe"; }
            catch { return; }
            if (string.Equals(procName, "ShellExperienceHost.exe", StringComparison.OrdinalIgnoreCase)
                || string.Equals(procName, "SearchHost.exe", StringComparison.OrdinalIgnoreCase))
                return;
            // Changing target clears every stream under the lock so frames from the old process
            // never mix into the new one's metrics.
            lock (_sync)
            {
                _targetPid = pid;
                _targetProcessName = procName;
                _streams.Clear();
                _lastDxgiOrD3d9Tick = 0;
            }
        }
        catch { /* leave _targetPid unchanged */ }
    }

    private static void StopExistingSession()
    {
        // Send stop control to existing session to clean up leaks from prior crashes
        int propsSize = Marshal.SizeOf<EVENT_TRACE_PROPERTIES>() + (SessionName.Length + 64) * 2; // extra room for logfile offset
        nint props = Marshal.AllocHGlobal(propsSize);
        try
        {
            ZeroMemory(props, propsSize);
            Marshal.StructureToPtr(new EVENT_TRACE_PROPERTIES
            {
                Wnode = new WNODE_HEADER { BufferSize = (uint)propsSize, Flags = WNODE_FLAG_TRACED_GUID },
                LoggerNameOffset = (uint)Marshal.SizeOf<EVENT_TRACE_PROPERTIES>()
            }, props, false);
            // Handle 0 with the session name selects the session by name, and this works even if
            // this instance never started it.
            ControlTraceW(0, SessionName, props, EVENT_TRACE_CONTROL_STOP);
        }
        catch { /* Not running or no leak — fine */ }
        finally { Marshal.FreeHGlobal(props); }
    }

    private static void ZeroMemory(nint ptr, int bytes)
    {
        // Copies a freshly allocated managed array, which .NET zero-fills, over the unmanaged
        // block.
        Marshal.Copy(new byte[bytes], 0, ptr, bytes);
    }

    public void Dispose()
    {
        // Cleared first so callbacks that arrive during teardown return immediately.
        _running = false;
        try
        {
            if (_traceHandle != INVALID_TRACE_HANDLE && _traceHandle != 0)
            {
                // Closing the consumer handle makes the blocked ProcessTrace call return, which
                // ends the trace thread.
                CloseTrace(_traceHandle);
                _traceHandle = INVALID_TRACE_HANDLE;
            }
        }
        catch { }
        StopExistingSession();
        _sessionHandle = 0;
        // The join waits at most 500 ms so Dispose cannot hang on a stuck consumer thread.
        try { _traceThread?.Join(500); } catch { }
        _traceThread = null;
        if (_logfileBuffer != nint.Zero)
        {
            // Freed last, after the handle is closed and the thread has had its chance to finish.
            Marshal.FreeHGlobal(_logfileBuffer);
            _logfileBuffer = nint.Zero;
        }
    }

    public sealed record FrameMetrics(
        double Fps,
        double FrametimeMs,
        double Low1PercentFps,
        string ProcessName,
        double[]? FramerateHistory = null);

    // =========================================================
    // Per-stream ring buffer of recent present timestamps
    // =========================================================

    private readonly record struct StreamKey(StreamKind Kind, ulong SwapChainOrThread);

    /// <summary>
    /// Ring buffer of the last 512 present timestamps of one stream.
    /// </summary>
    private sealed class PresentStream
    {
        /// <summary>
        /// At 60 fps, 512 entries cover about 8.5 s. Above 256 fps they cover less than 2 s, so the
        /// 1% low is taken over a shorter span than the slicer window.
        /// </summary>
        public readonly long[] Timestamps = new long[512];
        public int Count;
        public int Head;
        public long LastTick;

        /// <summary>
        /// Head is always the next slot to write. Once Count reaches 512, that slot holds the
        /// oldest entry, and Sample relies on this to unroll the ring.
        /// </summary>
        public void Push(long qpcTick)
        {
            Timestamps[Head] = qpcTick;
            Head = (Head + 1) % Timestamps.Length;
            if (Count < Timestamps.Length) Count++;
            // LastTick only moves forward, so an out-of-order push never makes a stream look older
            // than it is.
            if (qpcTick > LastTick) LastTick = qpcTick;
        }
    }

    // =========================================================
    // P/Invokes
    // =========================================================

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern uint StartTraceW(out ulong sessionHandle, string sessionName, nint properties);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ControlTraceW(ulong sessionHandle, string sessionName,
        nint properties, uint controlCode);

    [DllImport("advapi32.dll")]
    private static extern uint EnableTraceEx2(ulong traceHandle, ref Guid providerId, uint controlCode,
        byte level, ulong matchAnyKeyword, ulong matchAllKeyword, uint timeout, nint enableParameters);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern ulong OpenTraceW(nint logfile);

    [DllImport("advapi32.dll")]
    private static extern uint ProcessTrace(ulong[] handleArray, uint handleCount,
        nint startTime, nint endTime);

    [DllImport("advapi32.dll")]
    private static extern uint CloseTrace(ulong traceHandle);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    // =========================================================
    // Struct layouts (manually matched to <evntrace.h>; only the
    // fields we touch are populated, the rest are zero-initialized)
    // =========================================================

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct EVENT_TRACE_PROPERTIES
    {
        public WNODE_HEADER Wnode;
        public uint BufferSize;
        public uint MinimumBuffers;
        public uint MaximumBuffers;
        public uint MaximumFileSize;
        public uint LogFileMode;
        public uint FlushTimer;
        public uint EnableFlags;
        public int AgeLimit;
        public uint NumberOfBuffers;
        public uint FreeBuffers;
        public uint EventsLost;
        public uint BuffersWritten;
        public uint LogBuffersLost;
        public uint RealTimeBuffersLost;
        public nint LoggerThreadId;
        public uint LogFileNameOffset;
        public uint LoggerNameOffset;
    }

    private struct WNODE_HEADER
    {
        public uint BufferSize;
        public uint ProviderId;
        public ulong HistoricalContext;
        public long TimeStamp;
        public Guid Guid;
        public uint ClientContext;
        public uint Flags;
    }

    // ETW consumer struct layouts, declared in the field order of evntrace.h.

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct EVENT_TRACE_HEADER
    {
        public ushort Size;
        public ushort FieldTypeFlags;
        public uint Version;
        public uint ThreadId;
        public uint ProcessId;
        public long TimeStamp;
        public Guid Guid;
        public ulong ProcessorTime;
    }

    private struct ETW_BUFFER_CONTEXT
    {
        public byte ProcessorNumber;
        public byte Alignment;
        public ushort LoggerId;
    }

    private struct EVENT_DESCRIPTOR
    {
        public ushort Id;
        public byte Version;
        public byte Channel;
        public byte Level;
        public byte Opcode;
        public ushort Task;
        public ulong Keyword;
    }

    private struct EVENT_HEADER
    {
        public ushort Size;
        public ushort HeaderType;
        public ushort Flags;
        public ushort EventProperty;
        public uint ThreadId;
        public uint ProcessId;
        public long TimeStamp;
        public Guid ProviderId;
        public EVENT_DESCRIPTOR EventDescriptor;
        public ulong KernelTime;
        public Guid ActivityId;
    }

    private struct EVENT_TRACE
    {
        public EVENT_TRACE_HEADER Header;
        public uint InstanceId;
        public uint ParentInstanceId;
        public Guid ParentGuid;
        public nint MofData;
        public uint MofLength;
        public uint ClientContext;
    }

    /// <summary>
    /// Passed to the callback by ref, so the field order and sizes here set the offsets
    /// OnEventRecord reads.
    /// </summary>
    private struct EVENT_RECORD
    {
        public EVENT_HEADER EventHeader;
        public ETW_BUFFER_CONTEXT BufferContext;
        public ushort ExtendedDataCount;
        public ushort UserDataLength;
        public nint ExtendedData;
        public nint UserData;
        public nint UserContext;
    }

    private struct TRACE_LOGFILE_HEADER
    {
        public uint BufferSize;
        public uint Version;
        public uint ProviderVersion;
        public uint NumberOfProcessors;
        public long EndTime;
        public uint TimerResolution;
        public uint MaximumFileSize;
        public uint LogFileMode;
        public uint BuffersWritten;
        public Guid LogInstanceGuid;
        public nint LoggerName;
        public nint LogFileName;
        public nint TimeZone;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct EVENT_TRACE_LOGFILEW
    {
        public nint LogFileName;
        public nint LoggerName;
        public long CurrentTime;
        public uint BuffersRead;
        public uint ProcessTraceMode;
        public EVENT_TRACE CurrentEvent;
        public TRACE_LOGFILE_HEADER_FULL LogfileHeader;
        public nint BufferCallback;
        public uint BufferSize;
        public uint Filled;
        public uint EventsLost;
        public nint EventRecordCallback;
        public uint IsKernelTrace;
        public nint Context;
    }

    private struct TRACE_LOGFILE_HEADER_FULL
    {
        public uint BufferSize;
        public uint Version;
        public uint ProviderVersion;
        public uint NumberOfProcessors;
        public long EndTime;
        public uint TimerResolution;
        public uint MaximumFileSize;
        public uint LogFileMode;
        public uint BuffersWritten;
        public Guid LogInstanceGuid;
        public nint LoggerName;
        public nint LogFileName;
        public TIME_ZONE_INFORMATION TimeZone;
        public long BootTime;
        public long PerfFreq;
        public long StartTime;
        public uint ReservedFlags;
        public uint BuffersLost;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TIME_ZONE_INFORMATION
    {
        public int Bias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string StandardName;
        public SYSTEMTIME StandardDate;
        public int StandardBias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DaylightName;
        public SYSTEMTIME DaylightDate;
        public int DaylightBias;
    }

    private struct SYSTEMTIME
    {
        public ushort Year;
        public ushort Month;
        public ushort DayOfWeek;
        public ushort Day;
        public ushort Hour;
        public ushort Minute;
        public ushort Second;
        public ushort Milliseconds;
    }

    /// <summary>
    /// Not used by StartTraceLoop, which leaves BufferCallback at zero.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate uint BufferCallback(nint logfile);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void EventRecordCallback(ref EVENT_RECORD eventRecord);
}
