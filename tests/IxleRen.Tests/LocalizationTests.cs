/*
 * Checks LocalizationService.T and TF after Initialize with several languages. The cases are
 * English with formatted arguments, untranslated text passed through, Chinese, a fallback to
 * English for a language without a table, and source text kept for uk. The constructor sets the
 * invariant culture so that numbers format with a dot. Dispose resets the static language after
 * each test.
 */
using System.Globalization;
using IxleRen.Services;
using Xunit;

namespace IxleRen.Tests;

public class LocalizationTests : IDisposable
{
    public LocalizationTests() => CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

    // The other tests read the source text.
    public void Dispose() => LocalizationService.Initialize("ru");

    [Fact]
    public void With_en_T_and_TF_give_english_and_keep_their_arguments()
    {
        LocalizationService.Initialize("en");

        Assert.Equal("Run test", LocalizationService.T("Запустить тест"));
        Assert.Equal("Restore points available: 3.", LocalizationService.TF("Доступно точек восстановления: {0}.", 3));
        // "{0:0.##}" prints 6.4 as "6.4" and would print 6.0 as "6".
        Assert.Equal("Hibernation is off, freed: 6.4 GB.", LocalizationService.TF("Гибернация отключена, освобождено: {0:0.##} ГБ.", 6.4));
        // A translated T result passed as an argument is inserted into the English template as it
        // stands.
        Assert.Equal("Drives: 2 · worst rating: Poor", LocalizationService.TF("Накопителей: {0} · худшая оценка: {1}", 2, LocalizationService.T("Плохо")));
    }

    [Fact]
    public void Text_with_no_entry_comes_back_unchanged()
    {
        LocalizationService.Initialize("en");

        Assert.Equal("Нет такой строки", LocalizationService.T("Нет такой строки"));
        Assert.Equal(string.Empty, LocalizationService.T(string.Empty));
    }

    [Fact]
    public void With_zh_TF_gives_the_chinese_text_with_its_argument()
    {
        LocalizationService.Initialize("zh");

        Assert.Equal("找到：2。", LocalizationService.TF("Найдено: {0}.", 2));
    }

    [Fact]
    public void A_language_without_a_table_gives_english()
    {
        LocalizationService.Initialize("de");

        Assert.Equal("Run test", LocalizationService.T("Запустить тест"));
    }

    [Fact]
    public void With_uk_the_source_text_stays()
    {
        LocalizationService.Initialize("uk");

        Assert.Equal("Запустить тест", LocalizationService.T("Запустить тест"));
    }
}
