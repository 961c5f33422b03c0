/*
 * Checks the installer assembly against the app. Its private SaveLanguage on SetupApp, invoked by
 * reflection, must write a language that AppSettings.Load reads back, without losing the other
 * settings. It must still hand over the language when settings.json is corrupt. Its embedded
 * payload.zip must hold the app's executable, main DLL and Wpf.Ui.dll.
 */
using System.IO.Compression;
using System.Reflection;
using IxleRen.Models;
using Xunit;

namespace IxleRen.Tests;

public class InstallerTests : AppDataFolder
{
    private static readonly Assembly Setup = Assembly.Load("G-Score Setup");

    /// <summary>The installer's own private SaveLanguage, as its Main calls it after unpacking.</summary>
    private static void SaveLanguage(string language) =>
        Setup.GetType("SetupApp")!.GetMethod("SaveLanguage", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [language]);

    [Fact]
    public void The_language_the_installer_saves_is_the_one_the_app_loads_and_the_apps_settings_stay()
    {
        var settings = AppSettings.Load();
        settings.Language = "en";
        settings.DisableNagle = true;
        settings.EnableAnimations = false;
        settings.Save();

        SaveLanguage("uk");

        var loaded = AppSettings.Load();
        Assert.Equal("uk", loaded.Language);
        Assert.True(loaded.DisableNagle);
        Assert.False(loaded.EnableAnimations);
    }

    [Theory]
    [InlineData("{ broken")]
    [InlineData("[\"not an object\"]")]
    public void Over_a_broken_settings_file_the_installer_still_hands_over_the_language(string content)
    {
        Directory.CreateDirectory(GScore);
        File.WriteAllText(Path.Combine(GScore, "settings.json"), content);

        SaveLanguage("de");

        var loaded = AppSettings.Load();
        Assert.Equal("de", loaded.Language);
        // Apart from the language, a broken file loads as defaults, here the default theme id.
        Assert.Equal("G-Score", loaded.ThemeId);
    }

    [Fact]
    public void The_built_installer_carries_the_published_app_with_its_exe_at_the_root()
    {
        using var payload = Setup.GetManifestResourceStream("payload.zip");
        Assert.NotNull(payload);
        using var zip = new ZipArchive(payload);

        // A FullName with no folder part means the entry sits at the archive root.
        Assert.Contains(zip.Entries, e => e.FullName == "G-Score for PC.exe");
        Assert.Contains(zip.Entries, e => e.FullName == "G-Score for PC.dll");
        Assert.Contains(zip.Entries, e => e.FullName == "Wpf.Ui.dll");
    }
}
