/*
 * Tests the disk analyzer, battery report parsing, restore point parsing and settings snapshots
 * against temporary folders and fixed text. DiskAnalyzerTests gives each test a fresh temp folder,
 * because xUnit builds one instance per test and disposes it afterwards. The parsing tests feed
 * literal HTML or command output, and SnapshotTests uses the AppDataFolder base for its saved
 * settings.
 */
using System.Globalization;
using IxleRen.Models;
using IxleRen.Services;
using Xunit;

namespace IxleRen.Tests;

public class DiskAnalyzerTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "ixleren-disk", Guid.NewGuid().ToString("N"));

    public DiskAnalyzerTests() => Directory.CreateDirectory(_root);

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// This helper is named File, so it hides System.IO.File inside the class, which is why the
    /// write below spells out the namespace; files are filled with zero bytes of the given length.
    /// </summary>
    private void File(string relative, int bytes)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllBytes(path, new byte[bytes]);
    }

    [Fact]
    public async Task Folders_count_everything_below_them_and_come_largest_first()
    {
        File("games/a.pak", 3000);
        File("games/b.pak", 1000);
        File("video/2024/clip.mp4", 2000);
        File("video/2025/deep/clip.mp4", 3500);
        File("notes.txt", 100);
        Directory.CreateDirectory(Path.Combine(_root, "empty"));

        var items = await DiskAnalyzerService.AnalyzeAsync(_root, CancellationToken.None);

        // Each folder sums every file beneath it at any depth: video is 2000+3500=5500 and games
        // is 3000+1000=4000. A loose file counts as itself, and an empty folder still appears with
        // 0.
        Assert.Equal(
            new[] { new DiskUsageItem("video", 5500), new DiskUsageItem("games", 4000), new DiskUsageItem("notes.txt", 100), new DiskUsageItem("empty", 0) },
            items);
    }

    [Fact]
    public async Task An_empty_or_unreadable_folder_gives_an_empty_list()
    {
        Assert.Empty(await DiskAnalyzerService.AnalyzeAsync(Path.Combine(_root, "missing"), CancellationToken.None));
        Directory.CreateDirectory(Path.Combine(_root, "empty"));
        Assert.Empty(await DiskAnalyzerService.AnalyzeAsync(Path.Combine(_root, "empty"), CancellationToken.None));
    }

    [Fact]
    public async Task Cancelling_throws()
    {
        File("games/a.pak", 10);
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();

        // The token is already cancelled before the call; ThrowsAny also accepts
        // TaskCanceledException, which derives from OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => DiskAnalyzerService.AnalyzeAsync(_root, cancelled.Token));
    }

    [Fact]
    public void FormatSize_steps_up_at_1024()
    {
        // Invariant culture fixes the number format that the expected strings use.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

        Assert.Equal("1023 Б", DiskAnalyzerService.FormatSize(1023));
        Assert.Equal("1 КБ", DiskAnalyzerService.FormatSize(1024));
        // 2048 shifted left by 40 prints as 2048 of the largest unit, so sizes keep growing in
        // that unit instead of stepping past it.
        Assert.Equal("2048 ТБ", DiskAnalyzerService.FormatSize(2048L << 40));
    }
}

public class BatteryReportTests
{
    /// <summary>
    /// This header table is shared, and the desktop case takes its name from the SYSTEM PRODUCT
    /// NAME row here.
    /// </summary>
    private const string SystemTable = """
        <h1>Battery report</h1>
        <table>
          <tr><td><span class="label">COMPUTER NAME</span></td><td>DESKTOP-1</td></tr>
          <tr><td><span class="label">SYSTEM PRODUCT NAME</span></td><td>LENOVO 20XW</td></tr>
          <tr><td><span class="label">REPORT TIME</span></td><td class="dateTime"><span class="date">2026-12-13 </span><span class="time">10:00:00</span></td></tr>
        </table>
        """;

    [Fact]
    public void A_laptop_report_gives_capacities_health_and_wear()
    {
        var html = SystemTable + """
            <h2>Installed batteries</h2>
            <table>
              <thead><tr><td>&nbsp;</td><td>BATTERY 1</td></tr></thead>
              <tr><td><span class="label">NAME</span></td><td>5B10W13&amp;9</td></tr>
              <tr><td><span class="label">MANUFACTURER</span></td><td>SMP</td></tr>
              <tr><td><span class="label">SERIAL NUMBER</span></td><td>1234</td></tr>
              <tr><td><span class="label">CHEMISTRY</span></td><td>LiP</td></tr>
              <tr><td><span class="label">DESIGN CAPACITY</span></td><td>51,000 mWh
            </td></tr>
              <tr style="height:0.4em;"></tr>
              <tr><td><span class="label">FULL CHARGE CAPACITY</span></td><td>45,645 mWh
            </td></tr>
              <tr><td><span class="label">CYCLE COUNT</span></td><td>125
            </td></tr>
            </table>
            """;

        // The parser must cope with thousands separators, trailing newlines inside cells, an
        // entity in the name and an empty spacer row between the capacity rows.
        var report = BatteryReportService.Parse(html, "report.html");

        Assert.True(report.HasBattery);
        Assert.Equal(("5B10W13&9", "SMP", "LiP"), (report.Name, report.Manufacturer, report.Chemistry));
        Assert.Equal((51000L, 45645L), (report.DesignCapacityMwh, report.FullChargeCapacityMwh));
        // Health is full charge over design: 45645 / 51000 = 0.895, giving 89.5 percent, and wear
        // is the remainder, 10.5.
        Assert.Equal(89.5, report.HealthPercent);
        Assert.Equal(10.5, report.WearPercent);
        Assert.Equal(125, report.CycleCount);
        Assert.Equal("report.html", report.HtmlReportPath);
    }

    [Fact]
    public void An_unknown_cycle_count_stays_empty_and_wear_never_goes_negative()
    {
        var html = """
            <tr><td><span class="label">DESIGN CAPACITY</span></td><td>40,000 mWh</td></tr>
            <tr><td><span class="label">FULL CHARGE CAPACITY</span></td><td>41,000 mWh</td></tr>
            <tr><td><span class="label">CYCLE COUNT</span></td><td>-</td></tr>
            """;

        var report = BatteryReportService.Parse(html, "report.html");

        Assert.Null(report.CycleCount);
        // Full charge above design would give a wear of -2.5, which comes back as 0, and a dash
        // for cycles yields null rather than 0.
        Assert.Equal(0, report.WearPercent);
    }

    [Fact]
    public void A_desktop_report_has_no_battery_and_names_the_system()
    {
        // The heading alone, with no battery table after it, is enough for HasBattery to be false.
        var report = BatteryReportService.Parse(SystemTable + "<h2>Installed batteries</h2>", "report.html");

        Assert.False(report.HasBattery);
        Assert.Equal("LENOVO 20XW", report.Name);
        Assert.Equal(0, report.DesignCapacityMwh);
    }
}

public class RestorePointTests
{
    [Fact]
    public void The_restore_point_list_is_read_newest_first()
    {
        // Each line holds a number, a WMI timestamp and a description separated by bars, and the
        // description may itself contain a bar.
        var output = "12|20261201093000.000000-000|Windows Update\r\n" +
                     "not a point\r\n" +
                     "14|20261213101500.000000-000|G-Score | before tweaks\r\n";

        var points = DiagnosticsService.ParseRestorePoints(output);

        Assert.Equal(2, points.Count);
        // The bar inside the description survives, and the timestamp becomes day.month.year
        // hours:minutes. Point 14 comes first even though it is last in the output, and the
        // malformed line is skipped.
        Assert.Equal(new RestorePointInfo("G-Score | before tweaks", "13.12.2026 10:15", 14), points[0]);
        Assert.Equal(new RestorePointInfo("Windows Update", "01.12.2026 09:30", 12), points[1]);
        Assert.Empty(DiagnosticsService.ParseRestorePoints(string.Empty));
    }
}

public class SnapshotTests : AppDataFolder
{
    [Fact]
    public async Task A_restored_snapshot_brings_the_settings_back_and_the_list_shows_the_newest_first()
    {
        var settings = AppSettings.Load();
        settings.DisableNagle = true;
        settings.Save();
        var before = await TweakBackupService.CreateAsync();
        settings.DisableNagle = false;
        settings.Save();
        // Snapshot names have a resolution of one second.
        await Task.Delay(1100);
        var after = await TweakBackupService.CreateAsync();

        // CreateAsync returns the snapshot name that List reports, with the newest first.
        Assert.Equal(new[] { after, before }, TweakBackupService.List().Select(s => s.Name));
        // Restoring the earlier snapshot reports the settings as restored and brings DisableNagle
        // back to true, undoing the later save.
        Assert.True((await TweakBackupService.RestoreAsync(before)).Settings);
        Assert.True(AppSettings.Load().DisableNagle);
    }
}
