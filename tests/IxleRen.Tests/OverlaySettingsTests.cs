using IxleRen.Services;
using Xunit;

namespace IxleRen.Tests;

public class OverlaySettingsTests : AppDataFolder
{
    private string OverlayFile => Path.Combine(GScore, "overlay.json");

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

        OverlaySettings.Save(committed);
        var loaded = OverlaySettings.Load();

        foreach (var property in typeof(OverlaySettings).GetProperties())
        {
            Assert.Equal(property.GetValue(committed), property.GetValue(loaded));
        }
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ \"Enabled\": tru")]
    [InlineData("{ \"VisualStyle\": \"Rounded\" }")]
    public void A_missing_or_broken_file_gives_the_defaults_the_page_expects(string? content)
    {
        if (content is not null)
        {
            Directory.CreateDirectory(GScore);
            File.WriteAllText(OverlayFile, content);
        }

        var settings = OverlaySettings.Load();

        Assert.False(settings.Enabled);
        Assert.Equal("F9", settings.Hotkey);
        Assert.Equal(OverlayVisualStyle.Classic, settings.VisualStyle);
        Assert.Equal(OverlayPosition.TopLeft, settings.Position);
        Assert.Equal(OverlayLayoutMode.Horizontal, settings.Layout);
        Assert.Equal(OverlayScale.Standard, settings.Scale);
        Assert.Equal(1000, settings.RefreshIntervalMs);
        Assert.Equal(70, settings.BackgroundOpacityPercent);
    }

    [Fact]
    public void A_failed_save_does_not_throw()
    {
        // A file where the G-Score folder should be makes every write fail.
        File.WriteAllText(GScore, "not a folder");

        OverlaySettings.Save(new OverlaySettings { Enabled = true });

        Assert.False(OverlaySettings.Load().Enabled);
    }
}
