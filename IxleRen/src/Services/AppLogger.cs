using System.IO;

namespace IxleRen.Services;

/// <summary>
/// Appends warnings and errors to %LocalAppData%\G-Score\app.log, beside errors.log. Never throws.
/// </summary>
public static class AppLogger
{
    private static readonly object Gate = new();

    public static void Warn(string source, string message, Exception? ex = null) => Write("WARN", source, message, ex);

    public static void Error(string source, string message, Exception? ex) => Write("ERROR", source, message, ex);

    private static void Write(string level, string source, string message, Exception? ex)
    {
        try
        {
            // The folder is created on every write, so logging goes on working if the folder is
            // deleted while the app runs.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "G-Score");
            Directory.CreateDirectory(dir);
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {level} {source}: {message}{(ex is null ? string.Empty : " | " + ex)}{Environment.NewLine}";
            // The lock stops threads from interleaving lines or clashing on the file.
            lock (Gate)
            {
                File.AppendAllText(Path.Combine(dir, "app.log"), line);
            }
        }
        catch
        {
            // журнал не должен ронять приложение
        }
    }
}
