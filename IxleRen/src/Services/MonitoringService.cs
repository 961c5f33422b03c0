using System.Management;

namespace IxleRen.Services;

/// <summary>Датчики, которые оверлей читает реже, чем раз в тик.</summary>
public static class MonitoringService
{
    /// <summary>
    /// The hottest ACPI thermal zone (root\WMI MSAcpi_ThermalZoneTemperature, tenths of a kelvin) in
    /// °C, or null when the system exposes no sensor or denies the query.
    /// </summary>
    public static Task<double?> GetCpuTemperatureAsync() => Task.Run<double?>(() =>
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature");
            using var results = searcher.Get();
            double? hottest = null;
            foreach (ManagementObject item in results)
            {
                using var _ = item;
                if (double.TryParse(item["CurrentTemperature"]?.ToString(), out var tenthsKelvin) && tenthsKelvin > 0)
                {
                    var celsius = Math.Round(tenthsKelvin / 10.0 - 273.15, 0);
                    if (celsius > 0 && (hottest is null || celsius > hottest)) hottest = celsius;
                }
            }

            return hottest;
        }
        catch
        {
            return null;
        }
    });
}
