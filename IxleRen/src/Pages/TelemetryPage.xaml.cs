using System.Windows;
using IxleRen.Services;
using Microsoft.Win32;

namespace IxleRen.Pages;

/// <summary>
/// The two telemetry switches of the system page: the AllowTelemetry = 0 policy and the DiagTrack
/// service. Each applies at once and keeps its state in AppSettings for the search.
/// </summary>
public partial class TelemetryPage : System.Windows.Controls.Page
{
    private const string DataCollectionKey = @"SOFTWARE\Policies\Microsoft\Windows\DataCollection";

    private bool _init = true;

    public TelemetryPage()
    {
        InitializeComponent();
        var settings = AppSettings.Load();
        PolicyToggle.IsChecked = settings.TelemetryPolicy;
        DiagTrackToggle.IsChecked = settings.TelemetryDiagTrack;
        _init = false;
    }

    private async void PolicyToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_init) return;
        var on = PolicyToggle.IsChecked == true;
        await ApplyAsync(PolicyToggle, on, () =>
        {
            using var key = Registry.LocalMachine.CreateSubKey(DataCollectionKey, writable: true);
            if (on) key.SetValue("AllowTelemetry", 0, RegistryValueKind.DWord);
            else key.DeleteValue("AllowTelemetry", throwOnMissingValue: false);
            return Task.CompletedTask;
        }, s => s.TelemetryPolicy = on);
    }

    private async void DiagTrackToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_init) return;
        var on = DiagTrackToggle.IsChecked == true;
        await ApplyAsync(DiagTrackToggle, on, async () =>
        {
            await RunScOrThrow($"config DiagTrack start= {(on ? "disabled" : "auto")}");
            // Stopping a stopped service or starting a running one is not an error here.
            await CommandRunner.RunProcessAsync("sc.exe", on ? "stop DiagTrack" : "start DiagTrack");
        }, s => s.TelemetryDiagTrack = on);
    }

    private async Task ApplyAsync(System.Windows.Controls.Primitives.ToggleButton toggle, bool on, Func<Task> apply, Action<AppSettings> remember)
    {
        try
        {
            await apply();
            var settings = AppSettings.Load();
            remember(settings);
            settings.Save();
        }
        catch (Exception ex)
        {
            // The switch goes back to what the system still has.
            _init = true;
            toggle.IsChecked = !on;
            _init = false;
            await Dialogs.ShowErrorAsync(LocalizationService.T("Ошибка"), ex.Message);
        }
    }

    private static async Task RunScOrThrow(string arguments)
    {
        var (code, output, error) = await CommandRunner.RunProcessAsync("sc.exe", arguments);
        if (code != 0) throw new InvalidOperationException(string.IsNullOrWhiteSpace(error) ? output : error);
    }
}
