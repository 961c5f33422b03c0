using System.IO;

namespace IxleRen.Services;

/// <summary>Quick cleanup actions of the search.</summary>
public static class OptimizationService
{
    public static async Task ClearDnsCacheAsync()
    {
        var (code, output, error) = await CommandRunner.RunProcessAsync("ipconfig.exe", "/flushdns");
        if (code != 0) throw new InvalidOperationException(string.IsNullOrWhiteSpace(error) ? output : error);
    }

    /// <summary>
    /// Deletes Explorer's thumbnail cache (thumbcache_*.db); Explorer rebuilds it. Files Explorer
    /// holds open are left for the next time.
    /// </summary>
    public static Task ClearThumbnailCacheAsync() => Task.Run(() =>
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Explorer");
        if (!Directory.Exists(folder)) return;
        foreach (var file in Directory.EnumerateFiles(folder, "thumbcache_*.db"))
        {
            try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    });
}
