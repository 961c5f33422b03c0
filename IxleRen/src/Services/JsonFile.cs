using System.IO;
using System.Text.Json;

namespace IxleRen.Services;

/// <summary>Reads the app's own JSON settings files.</summary>
internal static class JsonFile
{
    /// <summary>The file's content; a missing or broken file gives new T(). Never throws.</summary>
    public static T LoadOrDefault<T>(string path, JsonSerializerOptions options, string source) where T : new()
    {
        try
        {
            if (File.Exists(path))
            {
                return JsonSerializer.Deserialize<T>(File.ReadAllText(path), options) ?? new T();
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn(source, Path.GetFileName(path) + " could not be read, defaults are used", ex);
        }

        return new T();
    }
}
