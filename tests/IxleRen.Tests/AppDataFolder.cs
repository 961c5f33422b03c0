using Xunit;

// Every test points %LocalAppData% (XDG_DATA_HOME on Linux) at a folder of its own, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxleRen.Tests;

/// <summary>Gives each test a fresh, empty LocalApplicationData and removes it afterwards.</summary>
public abstract class AppDataFolder : IDisposable
{
    protected AppDataFolder()
    {
        Root = Path.Combine(Path.GetTempPath(), "ixleren-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
    }

    protected string Root { get; }

    /// <summary>The app's own data folder, %LocalAppData%\G-Score.</summary>
    protected string GScore => Path.Combine(Root, "G-Score");

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch { }
    }
}
