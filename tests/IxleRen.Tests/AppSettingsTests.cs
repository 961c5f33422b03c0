using IxleRen.Models;
using Xunit;

namespace IxleRen.Tests;

public class AppSettingsTests : AppDataFolder
{
    private string SettingsFile => Path.Combine(GScore, "settings.json");

    [Fact]
    public void The_installers_language_loads_with_defaults_for_the_rest()
    {
        Directory.CreateDirectory(GScore);
        File.WriteAllText(SettingsFile, "{\"Language\": \"de\"}");

        var settings = AppSettings.Load();

        Assert.Equal("de", settings.Language);
        Assert.Equal("G-Score", settings.ThemeId);
        Assert.Null(settings.EnableAnimations);
        Assert.False(settings.HighPrecisionTimer);
    }

    [Theory]
    [InlineData("{\"Language\": ")]
    [InlineData("[1, 2]")]
    [InlineData("")]
    public void A_broken_file_loads_the_defaults(string content)
    {
        Directory.CreateDirectory(GScore);
        File.WriteAllText(SettingsFile, content);

        var settings = AppSettings.Load();

        Assert.Null(settings.Language);
        Assert.Equal("G-Score", settings.ThemeId);
    }

    [Fact]
    public void What_is_saved_loads_back()
    {
        var settings = AppSettings.Load();
        settings.Language = "sk";
        settings.EnableAnimations = false;
        settings.DisableNagle = true;
        settings.Save();

        var loaded = AppSettings.Load();

        Assert.Equal("sk", loaded.Language);
        Assert.False(loaded.EnableAnimations);
        Assert.True(loaded.DisableNagle);
        Assert.Contains("\"Language\"", File.ReadAllText(SettingsFile));
    }
}
