namespace IxleRen.Services;

/// <summary>
/// Health of physical drives through the Storage health counters: predicted failure, status,
/// temperature, wear, read/write errors and power-on time. An estimated grade rather than the
/// raw attributes.
/// </summary>
public static class StorageService
{
    public enum DiskGrade { Unknown, Excellent, Normal, Poor, Terrible }

    /// <summary>
    /// Nullable fields are null when the disk did not report that value.
    /// </summary>
    public sealed record DiskHealth(
        string Name,
        string Media,
        string StatusWord,
        double SizeGb,
        int? HealthPercent,
        DiskGrade Grade,
        int? WearPercent,
        int? Temperature,
        int? TemperatureMax,
        long? PowerOnHours,
        long? ReadErrors,
        long? WriteErrors,
        bool? PredictFailure);

    /// <summary>
    /// Get-PhysicalDisk gives the status, the reliability counters give temperature, wear and
    /// errors, and a predicted failure is matched to the disk through the PNP device id of the
    /// Win32_DiskDrive whose Index is the disk's DeviceId. FriendlyName carries trailing blanks, so
    /// it is trimmed.
    /// </summary>
    public static async Task<IReadOnlyList<DiskHealth>> GetHealthAsync()
    {
        // A predicted failure comes from the storage driver's own WMI class, keyed by instance name.
        var (_, output, _) = await CommandRunner.RunPowerShellAsync("""
            $fail = @{}
            try {
                Get-WmiObject -Namespace root\wmi -Class MSStorageDriver_FailurePredictStatus -ErrorAction SilentlyContinue |
                    ForEach-Object { if ($_.InstanceName) { $fail[$_.InstanceName] = [bool]$_.PredictFailure } }
            } catch {}
            $pnp = @{}
            try {
                Get-WmiObject -Class Win32_DiskDrive -ErrorAction SilentlyContinue |
                    ForEach-Object { $pnp[[string]$_.Index] = $_.PNPDeviceID }
            } catch {}
            Get-PhysicalDisk -ErrorAction SilentlyContinue | ForEach-Object {
                $d = $_
                $c = $null
                try { $c = $d | Get-StorageReliabilityCounter -ErrorAction SilentlyContinue } catch {}
                $predict = ''
                $id = $pnp[[string]$d.DeviceId]
                if ($fail.Count -gt 0 -and $id) {
                    foreach ($k in $fail.Keys) {
                        if ($k.StartsWith($id + '_', [StringComparison]::OrdinalIgnoreCase)) { $predict = $fail[$k]; break }
                    }
                }
                $temp = ''
                $tmax = ''
                $wear = ''
                $hours = ''
                $errR = ''
                $errW = ''
                if ($c) {
                    if ($null -ne $c.Temperature) { $temp = $c.Temperature }
                    if ($null -ne $c.TemperatureMax) { $tmax = $c.TemperatureMax }
                    if ($null -ne $c.Wear) { $wear = $c.Wear }
                    if ($null -ne $c.PowerOnHours) { $hours = $c.PowerOnHours }
                    if ($null -ne $c.ReadErrorsTotal) { $errR = $c.ReadErrorsTotal }
                    if ($null -ne $c.WriteErrorsTotal) { $errW = $c.WriteErrorsTotal }
                }
                $size = [math]::Round($d.Size / 1GB, 1)
                Write-Output ($d.FriendlyName + ';' + $d.MediaType + ';' + $d.HealthStatus + ';' + $size + ';' + $temp + ';' + $tmax + ';' + $wear + ';' + $hours + ';' + $errR + ';' + $errW + ';' + $predict)
            }
            """);

        // An estimated grade, derived from the status, wear, errors and predicted failure;
        // Get-PhysicalDisk does not report it directly.
        List<DiskHealth> disks = [];
        foreach (var raw in output.Split('\n'))
        {
            // Trim removes the carriage return left by splitting on line feed alone.
            var parts = raw.Trim().Split(';');
            // The script writes eleven semicolon-separated fields per disk; shorter lines and
            // lines with no name are skipped.
            if (parts.Length < 11 || parts[0].Length == 0) continue;

            var status = parts[2].Trim();
            // Field 6 is the wear counter; it feeds EvaluateHealth as wear and is stored as
            // WearPercent.
            var health = ParseInt(parts[6]);
            var readErrors = ParseLong(parts[8]);
            var writeErrors = ParseLong(parts[9]);
            // The script writes True, False or an empty field; the empty field stays null, meaning
            // no prediction was matched to this disk.
            var predict = ParseBool(parts[10]);
            var percent = EvaluateHealth(status, health, predict, readErrors, writeErrors);
            disks.Add(new DiskHealth(
                parts[0].Trim(),
                NormalizeMedia(parts[1]),
                StatusWord(status),
                ParseDouble(parts[3]), percent, GradeOf(percent),
                health,
                PlausibleTemp(ParseInt(parts[4])), PlausibleTemp(ParseInt(parts[5])),
                ParseLong(parts[7]), readErrors, writeErrors,
                predict));
        }
        return disks;
    }

    /// <summary>
    /// Without a status or any counters (a USB stick, a virtual disk) the health is unknown
    /// rather than healthy; an unhealthy status, a predicted failure or errors lower it.
    /// </summary>
    private static int? EvaluateHealth(string status, int? wear, bool? predict, long? readErrors, long? writeErrors)
    {
        // With no status and no counters there is nothing to judge, so the result is null and the
        // grade Unknown.
        if (string.IsNullOrWhiteSpace(status) && wear is null && predict is null &&
            readErrors is null && writeErrors is null)
            return null;

        // Wear sets the base, e.g. wear 12 gives 88; without wear the status alone picks 100, 65
        // or 25.
        var health = wear.HasValue ? 100 - Math.Clamp(wear.Value, 0, 100)
                                   : status.ToLowerInvariant() switch { "warning" => 65, "unhealthy" => 25, _ => 100 };
        // A bad status caps the score even when wear is low.
        if (status.Equals("Unhealthy", StringComparison.OrdinalIgnoreCase)) health = Math.Min(health, 25);
        else if (status.Equals("Warning", StringComparison.OrdinalIgnoreCase)) health = Math.Min(health, 65);
        if (predict == true) health = Math.Min(health, 20);

        var errors = (readErrors ?? 0) + (writeErrors ?? 0);
        // Each error costs 2 points, at most 20: 3 errors take 6, ten or more take 20. Example:
        // wear 10 gives 90, Warning caps it at 65, 3 errors bring it to 59, graded Poor.
        if (errors > 0) health -= (int)Math.Min(20, errors * 2);
        // Wear 100 less 20 for errors would give -20, so the result is clamped to 0..100.
        return Math.Clamp(health, 0, 100);
    }

    /// <summary>An unknown value is unknown — never a healthy guess.</summary>
    public static DiskGrade GradeOf(int? health) => health switch
    {
        null => DiskGrade.Unknown,
        >= 90 => DiskGrade.Excellent,
        >= 70 => DiskGrade.Normal,
        >= 40 => DiskGrade.Poor,
        _ => DiskGrade.Terrible
    };

    /// <summary>
    /// Any status other than these three, including an empty one, maps to the unknown word.
    /// </summary>
    private static string StatusWord(string status) => status.ToLowerInvariant() switch
    {
        "healthy" => "Здоров",
        "warning" => "Предупреждение",
        "unhealthy" => "Неисправен",
        _ => "Неизвестно"
    };

    /// <summary>An unspecified media type is left blank.</summary>
    private static string NormalizeMedia(string media)
        => string.IsNullOrWhiteSpace(media) || media.Equals("Unspecified", StringComparison.OrdinalIgnoreCase)
            ? string.Empty : media.Trim();

    /// <summary>
    /// An empty field from the script fails to parse and becomes null.
    /// </summary>
    private static int? ParseInt(string value) => int.TryParse(value?.Trim(), out var n) ? n : null;

    /// <summary>A reading outside 1..100 °C is no real temperature and counts as missing.</summary>
    private static int? PlausibleTemp(int? value) => value is >= 1 and <= 100 ? value : null;
    private static long? ParseLong(string value) => long.TryParse(value?.Trim(), out var n) ? n : null;

    /// <summary>
    /// The invariant culture reads the decimal point alike on any locale; an unreadable size
    /// becomes 0.
    /// </summary>
    private static double ParseDouble(string value)
        => double.TryParse(value?.Trim(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0;

    /// <summary>«Недоступно» is not «здоров».</summary>
    private static bool? ParseBool(string value) => value?.Trim().ToLowerInvariant() switch
    {
        "true" => true,
        "false" => false,
        _ => null
    };
}
