using System.Runtime.InteropServices;

namespace IxleRen.Services;

/// <summary>
/// The 0.5 ms system timer of the HighPrecisionTimer setting. Windows keeps a requested resolution
/// only while the requesting process runs, so the app asks for it at startup and releases it on exit.
/// </summary>
public static class MouseTweaksService
{
    /// <summary>0.5 ms in the 100 ns units of NtSetTimerResolution.</summary>
    private const uint HalfMillisecond = 5000;

    private static bool _requested;

    public static void InitializeTimerResolutionAtStartup(bool enabled)
    {
        if (!enabled || _requested) return;
        try
        {
            _requested = NtSetTimerResolution(HalfMillisecond, true, out _) == 0;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("TimerResolution", "NtSetTimerResolution failed", ex);
        }
    }

    public static void ReleaseTimerResolution()
    {
        if (!_requested) return;
        try
        {
            NtSetTimerResolution(HalfMillisecond, false, out _);
        }
        catch { }
        _requested = false;
    }

    [DllImport("ntdll.dll")]
    private static extern int NtSetTimerResolution(uint desiredResolution, bool setResolution, out uint currentResolution);
}
