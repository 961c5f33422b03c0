/*
 * Deletes the contents of DirectX, NVIDIA and AMD shader cache folders under the local and common
 * application-data paths, on a thread-pool task. Folders yields the candidate paths lazily.
 * ClearAsync keeps only those that exist, deletes the files in each tree, then removes each
 * top-level subfolder, leaving the cache folders themselves in place.
 */
using System.IO;

namespace IxleRen.Services;

/// <summary>Shader caches of DirectX, NVIDIA and AMD; games rebuild them on their next start.</summary>
public static class ShaderCacheService
{
    private static IEnumerable<string> Folders()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        yield return Path.Combine(local, "D3DSCache");
        yield return Path.Combine(local, "NVIDIA", "DXCache");
        yield return Path.Combine(local, "NVIDIA", "GLCache");
        yield return Path.Combine(common, "NVIDIA Corporation", "NV_Cache");
        yield return Path.Combine(local, "AMD", "DxCache");
        yield return Path.Combine(local, "AMD", "DxcCache");
        yield return Path.Combine(local, "AMD", "GLCache");
        yield return Path.Combine(local, "AMD", "VkCache");
    }

    /// <summary>Empties every cache folder that exists; files in use are skipped.</summary>
    public static Task ClearAsync() => Task.Run(() =>
    {
        foreach (var folder in Folders().Where(Directory.Exists))
        {
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            {
                // A file that is locked or denied stays behind, and the loop goes on to the next
                // one.
                try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }

            foreach (var directory in Directory.EnumerateDirectories(folder))
            {
                // Deleting recursively removes the emptied subtree. A subfolder that still holds a
                // skipped file throws IOException and is kept.
                try { Directory.Delete(directory, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    });
}
