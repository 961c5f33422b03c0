/*
 * Reads and changes Windows optional features through CommandRunner. The state is read with
 * PowerShell's Get-WindowsOptionalFeature, and changes go through dism.exe. Each feature name
 * passes through SanitizeFeatureName before it is placed in either command line.
 */
namespace IxleRen.Services;

/// <summary>
/// Управление optional-компонентами Windows, которые нельзя задать через IFEO/реестр.
/// </summary>
public static class WindowsFeaturesService
{
    public static async Task<bool> IsFeatureEnabledAsync(string featureName)
    {
        try
        {
            var (code, stdout, _) = await CommandRunner.RunPowerShellAsync(
                $"(Get-WindowsOptionalFeature -Online -FeatureName '{SanitizeFeatureName(featureName)}' -ErrorAction SilentlyContinue).State");
            // A non-zero exit, empty output or any exception counts as disabled. EnablePending, a
            // feature turned on but awaiting a restart, counts as enabled.
            if (code != 0 || string.IsNullOrWhiteSpace(stdout))
            {
                return false;
            }

            var state = stdout.Trim();
            return state.Equals("Enabled", StringComparison.OrdinalIgnoreCase)
                || state.Equals("EnablePending", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    public static async Task SetFeatureEnabledAsync(string featureName, bool enable, CancellationToken cancellationToken = default)
    {
        var safeName = SanitizeFeatureName(featureName);
        // Enabling adds /all so that parent features are enabled too. Neither form restarts the
        // machine.
        var args = enable
            ? $"/online /enable-feature /featurename:{safeName} /all /norestart"
            : $"/online /disable-feature /featurename:{safeName} /norestart";

        var (code, stdout, stderr) = await CommandRunner.RunProcessAsync("dism.exe", args, null, cancellationToken);
        // 3010 is success with a reboot required to finish the change.
        if (code != 0 && code != 3010)
        {
            // The exception message is stderr followed by stdout, or stdout alone when stderr is
            // blank.
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(stderr) ? stdout : stderr + stdout);
        }
    }

    /// <summary>
    /// Only letters, digits, '-', '_' and '.' are kept, so quotes and spaces never reach either
    /// command line. A null name becomes empty.
    /// </summary>
    private static string SanitizeFeatureName(string? featureName)
    {
        return new string((featureName ?? string.Empty)
            .Where(c => char.IsLetterOrDigit(c) || c is '-' or '_' or '.')
            .ToArray());
    }
}
