using System.Runtime.InteropServices;

namespace IxleRen.Services;

/// <summary>One NVIDIA GPU as NVML reports it. TemperatureCelsius 0 means unknown.</summary>
public sealed record NvmlGpuReading(
    double UtilizationPercent,
    double TemperatureCelsius,
    double VramUsedGb,
    double VramTotalGb,
    double? CoreClockMhz,
    double? MemClockMhz,
    double? PowerWatts);

/// <summary>
/// NVIDIA GPUs through the driver's nvml.dll. NVML is initialised once; without an NVIDIA driver
/// every read is empty.
/// </summary>
public static class NvmlGpuReader
{
    /// <summary>
    /// These values must match the NVML return code and the enum values that nvmlDeviceGetClockInfo
    /// and nvmlDeviceGetTemperature expect.
    /// </summary>
    private const int Success = 0;
    private const int ClockGraphics = 0;
    private const int ClockMem = 2;
    private const int TemperatureGpu = 0;

    /// <summary>
    /// Lazy runs the init at most once. A missing nvml.dll throws here, and that becomes false, so
    /// later reads return empty without trying again.
    /// </summary>
    private static readonly Lazy<bool> Initialized = new(() =>
    {
        try { return nvmlInit_v2() == Success; }
        catch { return false; }
    });

    /// <summary>Every NVIDIA GPU in NVML's order; never null, empty without NVIDIA.</summary>
    public static IReadOnlyList<NvmlGpuReading> TryReadAll()
    {
        var list = new List<NvmlGpuReading>();
        if (!Initialized.Value) return list;
        try
        {
            // A failed count gives an empty list.
            if (nvmlDeviceGetCount_v2(out var count) != Success) return list;
            for (uint i = 0; i < count; i++)
            {
                // A GPU whose handle cannot be read is skipped, so list positions can differ from
                // NVML indices.
                if (nvmlDeviceGetHandleByIndex_v2(i, out var device) != Success) continue;
                list.Add(Read(device));
            }
        }
        catch { }

        return list;
    }

    /// <summary>The first NVIDIA GPU, or null.</summary>
    public static NvmlGpuReading? TryRead()
    {
        var all = TryReadAll();
        return all.Count > 0 ? all[0] : null;
    }

    private static NvmlGpuReading Read(IntPtr device)
    {
        // A failed read gives 0, which looks the same as an idle GPU.
        double utilization = nvmlDeviceGetUtilizationRates(device, out var rates) == Success ? rates.Gpu : 0;
        double temperature = nvmlDeviceGetTemperature(device, TemperatureGpu, out var celsius) == Success ? celsius : 0;
        double usedGb = 0, totalGb = 0;
        if (nvmlDeviceGetMemoryInfo(device, out var memory) == Success)
        {
            // Bytes to GiB. For example, 8,589,934,592 bytes gives 8.
            usedGb = memory.Used / (1024.0 * 1024 * 1024);
            totalGb = memory.Total / (1024.0 * 1024 * 1024);
        }

        double? coreClock = nvmlDeviceGetClockInfo(device, ClockGraphics, out var core) == Success ? core : null;
        double? memClock = nvmlDeviceGetClockInfo(device, ClockMem, out var mem) == Success ? mem : null;
        // Milliwatts to whole watts. For example, 215,400 mW gives 215.
        double? power = nvmlDeviceGetPowerUsage(device, out var milliwatts) == Success ? Math.Round(milliwatts / 1000.0, 0) : null;
        return new NvmlGpuReading(utilization, temperature, usedGb, totalGb, coreClock, memClock, power);
    }

    /// <summary>
    /// Field order and widths must match the NVML structs, because they are filled by out
    /// parameters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NvmlUtilization
    {
        public uint Gpu;
        public uint Memory;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NvmlMemory
    {
        /// <summary>
        /// NVML fills the memory fields in the order Total, Free, Used.
        /// </summary>
        public ulong Total;
        public ulong Free;
        public ulong Used;
    }

    [DllImport("nvml.dll")]
    private static extern int nvmlInit_v2();

    [DllImport("nvml.dll")]
    private static extern int nvmlDeviceGetCount_v2(out uint count);

    [DllImport("nvml.dll")]
    private static extern int nvmlDeviceGetHandleByIndex_v2(uint index, out IntPtr device);

    [DllImport("nvml.dll")]
    private static extern int nvmlDeviceGetUtilizationRates(IntPtr device, out NvmlUtilization utilization);

    [DllImport("nvml.dll")]
    private static extern int nvmlDeviceGetTemperature(IntPtr device, int sensor, out uint temperature);

    [DllImport("nvml.dll")]
    private static extern int nvmlDeviceGetMemoryInfo(IntPtr device, out NvmlMemory memory);

    [DllImport("nvml.dll")]
    private static extern int nvmlDeviceGetClockInfo(IntPtr device, int clockType, out uint clockMhz);

    [DllImport("nvml.dll")]
    private static extern int nvmlDeviceGetPowerUsage(IntPtr device, out uint milliwatts);
}
