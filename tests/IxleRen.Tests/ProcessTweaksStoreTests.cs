/*
 * Writes raw process_tweaks.json into the GScore folder and checks that ProcessTweaksStore.Load
 * derives RequiresBackgroundTray from the three feature flags.
 */
using IxleRen.Services;
using Xunit;

namespace IxleRen.Tests;

public class ProcessTweaksStoreTests : AppDataFolder
{
    private void Write(string json)
    {
        Directory.CreateDirectory(GScore);
        File.WriteAllText(Path.Combine(GScore, "process_tweaks.json"), json);
    }

    [Theory]
    [InlineData("AutoPriorityEnabled")]
    [InlineData("AffinityEnabled")]
    [InlineData("AutoRamThresholdEnabled")]
    public void Each_background_feature_keeps_the_app_in_the_tray(string feature)
    {
        // Doubled braces in the interpolated string become literal JSON braces, and only the flag
        // under test is set.
        Write($"{{ \"{feature}\": true, \"AutoPriorityProcess\": \"game.exe\" }}");

        Assert.True(ProcessTweaksStore.Load().RequiresBackgroundTray);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ \"AutoPriorityEnabled\": false, \"AutoPriorityProcess\": \"game.exe\" }")]
    public void With_no_feature_on_the_app_may_close(string? json)
    {
        // With null no file is written, so Load reads nothing; the other case shows that a named
        // process without its flag does not count.
        if (json is not null) Write(json);

        Assert.False(ProcessTweaksStore.Load().RequiresBackgroundTray);
    }
}
