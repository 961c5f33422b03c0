/*
 * Round-trips overlay settings through OverlaySettings.Save and Load, using the GScore path
 * inherited from AppDataFolder. The first test compares every public property by reflection, so a
 * property added later is covered without editing the test. The second shows that a failed write
 * is swallowed and Load falls back to defaults.
 */
using IxleRen.Services;
using Xunit;

namespace IxleRen.Tests;

public class OverlaySettingsTests : AppDataFolder
{
    [Fact]
    public void What_an_OverlayPage_commit_saves_loads_back_the_same()
    {
        // Every value off its default, as OverlayPage.CommitSettings builds it.
        var committed = new OverlaySettings
        {
            Enabled = true, AutoStartWithTweaker = true, Hotkey = "Ctrl+Shift+O",
            ShowFps = false, ShowFrametime = true, ShowOnePercentLow = true,
            ShowCpu = false, ShowCpuTemp = true, ShowGpu = false, ShowGpuTemp = true,
            ShowRam = false, ShowProcessName = true,
            ShowPerCoreCpu = true, ShowDetailedGpu = true, ShowFramerateGraph = true,
            VisualStyle = OverlayVisualStyle.GamingBars, Position = OverlayPosition.Custom,
            CustomLeft = 412, CustomTop = 37.5,
            Layout = OverlayLayoutMode.Vertical, Scale = OverlayScale.Large,
            RefreshIntervalMs = 500, UseAppTheme = true, BackgroundOpacityPercent = 45,
        };

        // Saving and then loading within one test means any property the serializer drops comes
        // back at its default and fails the comparison below; CustomTop of 37.5 also checks that
        // fractional positions survive.
        OverlaySettings.Save(committed);
        var loaded = OverlaySettings.Load();

        foreach (var property in typeof(OverlaySettings).GetProperties())
        {
            Assert.Equal(property.GetValue(committed), property.GetValue(loaded));
        }
    }

    [Fact]
    public void A_failed_save_does_not_throw()
    {
        // A file where the G-Score folder should be makes every write fail.
        File.WriteAllText(GScore, "not a folder");

        OverlaySettings.Save(new OverlaySettings { Enabled = true });

        // Enabled is still false, which proves the save wrote nothing and Load returned defaults
        // instead of throwing.
        Assert.False(OverlaySettings.Load().Enabled);
    }
}
