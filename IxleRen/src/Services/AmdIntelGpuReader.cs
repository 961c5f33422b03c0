using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;

namespace IxleRen.Services;

/// <summary>A non-NVIDIA GPU reading; each value is null where the source has none.</summary>
public sealed record AmdIntelGpuReading(
    double? UtilizationPercent,
    double? TemperatureCelsius,
    double? CoreClockMhz,
    double? MemClockMhz,
    double? PowerWatts);

/// <summary>
/// AMD GPUs through the driver's ADL library (atiadlxx.dll): load, temperature and clocks of the
/// first active adapter. Without it (Intel, or an AMD driver without ADL) the 3D-engine load comes
/// from WMI's GPU counters, and the rest stays unknown.
/// </summary>
public static class AmdIntelGpuReader
{
    private const int AdlOk = 0;

    private delegate IntPtr AdlMemoryAlloc(int size);

    private static readonly AdlMemoryAlloc Alloc = size => Marshal.AllocCoTaskMem(size);

    /// <summary>The ADL adapter to read, found once; -1 when ADL is missing or no adapter is active.</summary>
    private static readonly Lazy<int> AdlAdapter = new(FindAdlAdapter);

    /// <summary>Slow (WMI): the overlay calls it on the thread pool at most every 2 s.</summary>
    public static AmdIntelGpuReading? TryRead()
    {
        return AdlAdapter.Value >= 0 ? ReadAdl(AdlAdapter.Value) : ReadWmi();
    }

    private static int FindAdlAdapter()
    {
        try
        {
            if (ADL_Main_Control_Create(Alloc, 1) != AdlOk) return -1;
            if (ADL_Adapter_NumberOfAdapters_Get(out var count) != AdlOk) return -1;
            for (int i = 0; i < count; i++)
            {
                if (ADL_Adapter_Active_Get(i, out var active) == AdlOk && active != 0) return i;
            }
        }
        catch { }

        return -1;
    }

    private static AmdIntelGpuReading? ReadAdl(int adapter)
    {
        try
        {
            var activity = new AdlPmActivity { Size = Marshal.SizeOf<AdlPmActivity>() };
            var temperature = new AdlTemperature { Size = Marshal.SizeOf<AdlTemperature>() };
            bool hasActivity = ADL_Overdrive5_CurrentActivity_Get(adapter, ref activity) == AdlOk;
            bool hasTemperature = ADL_Overdrive5_Temperature_Get(adapter, 0, ref temperature) == AdlOk;
            if (!hasActivity && !hasTemperature) return ReadWmi();

            // ADL gives clocks in 10 kHz units and the temperature in millidegrees.
            return new AmdIntelGpuReading(
                hasActivity ? activity.ActivityPercent : null,
                hasTemperature ? temperature.Temperature / 1000.0 : null,
                hasActivity ? activity.EngineClock / 100.0 : null,
                hasActivity ? activity.MemoryClock / 100.0 : null,
                null);
        }
        catch
        {
            return ReadWmi();
        }
    }

    private static AmdIntelGpuReading? ReadWmi()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\cimv2",
                "SELECT UtilizationPercentage, Name FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine");
            using var results = searcher.Get();
            double total = 0;
            bool any = false;
            foreach (ManagementObject item in results)
            {
                using var _ = item;
                if (!(item["Name"]?.ToString() ?? string.Empty).Contains("engtype_3D", StringComparison.OrdinalIgnoreCase)) continue;
                if (double.TryParse(item["UtilizationPercentage"]?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var value))
                {
                    total += value;
                    any = true;
                }
            }

            return any ? new AmdIntelGpuReading(Math.Clamp(Math.Round(total, 0), 0, 100), null, null, null, null) : null;
        }
        catch
        {
            return null;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AdlPmActivity
    {
        public int Size;
        public int EngineClock;
        public int MemoryClock;
        public int Vddc;
        public int ActivityPercent;
        public int CurrentPerformanceLevel;
        public int CurrentBusSpeed;
        public int CurrentBusLanes;
        public int MaximumBusLanes;
        public int Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AdlTemperature
    {
        public int Size;
        public int Temperature;
    }

    [DllImport("atiadlxx.dll")]
    private static extern int ADL_Main_Control_Create(AdlMemoryAlloc callback, int enumConnectedAdapters);

    [DllImport("atiadlxx.dll")]
    private static extern int ADL_Adapter_NumberOfAdapters_Get(out int count);

    [DllImport("atiadlxx.dll")]
    private static extern int ADL_Adapter_Active_Get(int adapterIndex, out int status);

    [DllImport("atiadlxx.dll")]
    private static extern int ADL_Overdrive5_CurrentActivity_Get(int adapterIndex, ref AdlPmActivity activity);

    [DllImport("atiadlxx.dll")]
    private static extern int ADL_Overdrive5_Temperature_Get(int adapterIndex, int thermalControllerIndex, ref AdlTemperature temperature);
}
