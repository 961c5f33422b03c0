/*
 * Immutable records carrying one overlay sample of frame-rate, process, CPU, GPU and RAM readings;
 * nullable fields allow readings that are unavailable.
 */
namespace IxleRen.Services
{
    /// <summary>
    /// One entry per GPU, held in the snapshot's GpuDetails array.
    /// </summary>
    public sealed record OverlayGpuTelemetry(
        int Index,
        double UtilizationPercent,
        double? TempC,
        double? VramUsedMb,
        double? VramTotalMb,
        double? CoreClockMhz,
        double? MemClockMhz,
        double? PowerWatts);

    /// <summary>
    /// The trailing arrays default to null, so callers can omit per-core, per-GPU or history data.
    /// </summary>
    public sealed record OverlayTelemetrySnapshot(
        double Fps,
        double FrametimeMs,
        double Low1PercentFps,
        string ProcessName,
        double CpuPercent,
        double? CpuTempC,
        double GpuPercent,
        double? GpuTempC,
        double RamUsedGb,
        double RamTotalGb,
        int RamPercent,
        double[]? CpuCoreLoads = null,
        OverlayGpuTelemetry[]? GpuDetails = null,
        double[]? FramerateHistory = null);
}
