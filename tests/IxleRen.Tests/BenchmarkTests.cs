/*
 * Runs a real benchmark and saves it. LoadHistory(20) must return exactly that run, with positive
 * CPU and memory scores and the same metrics, whose last entry carries the overall index.
 */
using IxleRen.Services;
using Xunit;

namespace IxleRen.Tests;

public class BenchmarkTests : AppDataFolder
{
    [Fact]
    public async Task A_run_saved_as_BenchmarkPage_saves_it_comes_back_from_the_history()
    {
        var result = await BenchmarkService.RunAsync();
        BenchmarkService.Save(result);

        var history = BenchmarkService.LoadHistory(20);

        var loaded = Assert.Single(history);
        Assert.Equal(result.Index, loaded.Index);
        Assert.True(loaded.CpuSingle > 0 && loaded.CpuMulti > 0 && loaded.Memory > 0);
        Assert.Equal(result.Metrics, loaded.Metrics);
        Assert.Equal(loaded.Index, loaded.Metrics[^1].Value);
    }
}
