using System.Globalization;
using System.Text.Json;

namespace IxleRen.Services;

/// <summary>
/// Переводит исходный (русский) текст на язык интерфейса. Ключ — сам исходный текст; без перевода
/// возвращается он же. Таблицы языков — Localization/{язык}.json внутри сборки; у русского и
/// украинского остаётся исходный текст, язык без таблицы берёт английскую. Сам сервис не касается WPF.
/// </summary>
public static class LocalizationService
{
    private static Dictionary<string, string> _table = new();

    public static string Language { get; private set; } = "en";

    /// <summary>True when the current language has a table, so there is text to translate.</summary>
    public static bool HasTable => _table.Count > 0;

    public static void Initialize(string? language)
    {
        Language = string.IsNullOrWhiteSpace(language) ? "en" : language.Trim().ToLowerInvariant();
        var assembly = typeof(LocalizationService).Assembly;
        using var table = Language is "ru" or "uk" ? null
            : assembly.GetManifestResourceStream($"IxleRen.Localization.{Language}.json") ?? assembly.GetManifestResourceStream("IxleRen.Localization.en.json");
        _table = table is null ? new() : JsonSerializer.Deserialize<Dictionary<string, string>>(table) ?? new();
    }

    public static string T(string source)
    {
        if (string.IsNullOrEmpty(source)) return source ?? string.Empty;
        return _table.TryGetValue(source, out var text) ? text : source;
    }

    public static string TF(string format, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, T(format), args);
}
