using System.Globalization;

namespace IxleRen.Services;

/// <summary>
/// Переводит исходный (русский) текст на язык интерфейса. Ключ — сам исходный текст; без перевода
/// возвращается он же.
/// </summary>
public static class LocalizationService
{
    private static Dictionary<string, string> _table = new();

    public static string Language { get; private set; } = "en";

    public static void Initialize(string? language)
    {
        Language = string.IsNullOrWhiteSpace(language) ? "en" : language.Trim().ToLowerInvariant();
    }

    public static string T(string source)
    {
        if (string.IsNullOrEmpty(source)) return source ?? string.Empty;
        return _table.TryGetValue(source, out var text) ? text : source;
    }

    public static string TF(string format, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, T(format), args);
}
