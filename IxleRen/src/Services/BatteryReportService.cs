using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Text.RegularExpressions;

namespace IxleRen.Services;

/// <summary>
/// Battery health from powercfg's battery report. Charge and status come from WMI; values the
/// report lacks stay empty (0 or null).
/// </summary>
public sealed record BatteryReport(
    string HtmlReportPath,
    bool HasBattery,
    string Name,
    string Manufacturer,
    string Chemistry,
    string StatusText,
    long DesignCapacityMwh,
    long FullChargeCapacityMwh,
    double HealthPercent,
    double WearPercent,
    int? CycleCount,
    int? ChargePercent);

public static class BatteryReportService
{
    /// <summary>
    /// Matches a label span, then takes the text of the next cell up to its first &lt;/td&gt;.
    /// Singleline lets a value span several lines.
    /// </summary>
    private static readonly Regex LabelRow = new(
        @"<span class=""label"">\s*(?<label>[^<]+?)\s*</span>\s*</td>\s*<td[^>]*>(?<value>.*?)</td>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

    private static readonly Regex Tag = new("<[^>]+>", RegexOptions.Compiled);

    public static string ReportPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "G-Score", "battery-report.html");

    /// <summary>Runs "powercfg /batteryreport" into the app's folder and reads the report.</summary>
    public static async Task<BatteryReport> GenerateAndParseAsync()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ReportPath)!);
        // The path is quoted because the profile folder may contain spaces.
        var (code, output, error) = await CommandRunner.RunProcessAsync("powercfg.exe", $"/batteryreport /output \"{ReportPath}\"");
        // Fails with stderr, or with stdout when stderr is blank.
        if (code != 0 || !File.Exists(ReportPath))
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(error) ? output : error);
        }

        var report = Parse(await File.ReadAllTextAsync(ReportPath), ReportPath);
        // The WMI query runs on the thread pool. Its values are merged only when a battery was
        // found.
        var (charge, status) = await Task.Run(ReadChargeAndStatus);
        return report.HasBattery
            ? report with { ChargePercent = charge, StatusText = status ?? report.StatusText }
            : report;
    }

    /// <summary>
    /// Reads the report's label/value rows: the "Installed batteries" table (NAME … CYCLE COUNT)
    /// and, without a battery, the system's product name.
    /// </summary>
    public static BatteryReport Parse(string html, string htmlPath)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match row in LabelRow.Matches(html))
        {
            // The first battery wins when several are installed.
            values.TryAdd(row.Groups["label"].Value.Trim(), WebUtility.HtmlDecode(Tag.Replace(row.Groups["value"].Value, string.Empty)).Trim());
        }

        string Value(string label) => values.TryGetValue(label, out var value) ? value : string.Empty;
        long design = Number(Value("DESIGN CAPACITY")) ?? 0;
        // A missing or zero design capacity means no battery. Returning here also keeps the
        // division below from dividing by zero.
        if (design <= 0)
        {
            return new BatteryReport(htmlPath, false, Value("SYSTEM PRODUCT NAME"), string.Empty, string.Empty,
                LocalizationService.T("батарея не обнаружена"), 0, 0, 0, 0, null, null);
        }

        long full = Number(Value("FULL CHARGE CAPACITY")) ?? 0;
        // A design of 51000 and a full charge of 45900 give health 90.0 and wear 10.0. Health can
        // go above 100, and Math.Max keeps wear at 0 or more.
        double health = Math.Round(full * 100.0 / design, 1);
        return new BatteryReport(htmlPath, true, Value("NAME"), Value("MANUFACTURER"), Value("CHEMISTRY"),
            LocalizationService.T("установлена"), design, full, health, Math.Max(0, Math.Round(100 - health, 1)),
            (int?)Number(Value("CYCLE COUNT")), null);
    }

    public static void OpenHtmlReport(string path)
    {
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>"51,000 mWh" or "51 000 mWh" gives 51000; "-" or empty gives null.</summary>
    private static long? Number(string text)
    {
        // Every non-digit is dropped, decimal separators included.
        var digits = new string(text.Where(char.IsDigit).ToArray());
        return long.TryParse(digits, out var number) ? number : null;
    }

    private static (int? Charge, string? Status) ReadChargeAndStatus()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT EstimatedChargeRemaining, BatteryStatus FROM Win32_Battery");
            using var results = searcher.Get();
            foreach (ManagementObject battery in results)
            {
                using var _ = battery;
                int? charge = battery["EstimatedChargeRemaining"] is { } c ? Convert.ToInt32(c) : null;
                // A missing status becomes 0. Unlisted codes give null, so the report's own status
                // is kept.
                string? status = (battery["BatteryStatus"] is { } s ? Convert.ToInt32(s) : 0) switch
                {
                    1 => LocalizationService.T("разряжается"),
                    2 => LocalizationService.T("подключено к сети"),
                    3 => LocalizationService.T("полностью заряжена"),
                    6 or 7 or 8 or 9 => LocalizationService.T("заряжается"),
                    _ => null,
                };
                // Only the first battery WMI returns is read.
                return (charge, status);
            }
        }
        catch { }

        return (null, null);
    }
}
