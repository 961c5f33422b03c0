using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using IxleRen.Services;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Xunit;

namespace IxleRen.Tests;

public class LocalizationTests : IDisposable
{
    private static readonly Regex Cyrillic = new("[\u0400-\u04FF]");
    private static readonly string[] XamlTextAttributes = { "Text", "Content", "Header", "Title", "ToolTip", "PlaceholderText" };

    public LocalizationTests() => CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

    // The other tests read the source text.
    public void Dispose() => LocalizationService.Initialize("ru");

    [Fact]
    public void With_en_T_and_TF_give_english_and_keep_their_arguments()
    {
        LocalizationService.Initialize("en");

        Assert.Equal("Run test", LocalizationService.T("Запустить тест"));
        Assert.Equal("Restore points available: 3.", LocalizationService.TF("Доступно точек восстановления: {0}.", 3));
        Assert.Equal("Hibernation is off, freed: 6.4 GB.", LocalizationService.TF("Гибернация отключена, освобождено: {0:0.##} ГБ.", 6.4));
        Assert.Equal("Drives: 2 · worst rating: Poor", LocalizationService.TF("Накопителей: {0} · худшая оценка: {1}", 2, LocalizationService.T("Плохо")));
    }

    [Fact]
    public void Text_with_no_entry_comes_back_unchanged()
    {
        LocalizationService.Initialize("en");

        Assert.Equal("Samsung SSD 980", LocalizationService.T("Samsung SSD 980"));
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

    [Fact]
    public void Every_source_string_of_the_code_and_the_xaml_has_an_english_entry_with_its_placeholders()
    {
        LocalizationService.Initialize("en");
        var missing = new List<string>();
        var placeholders = new Regex(@"\{\d+(:[^}]*)?\}");

        foreach (var source in SourceStrings())
        {
            var english = LocalizationService.T(source);
            if (english == source || Cyrillic.IsMatch(english))
            {
                missing.Add(source);
            }
            else
            {
                Assert.Equal(placeholders.Matches(source).Select(m => m.Value).Order(), placeholders.Matches(english).Select(m => m.Value).Order());
            }
        }

        Assert.True(missing.Count == 0, "No English for:\n" + string.Join("\n", missing));
    }

    /// <summary>
    /// Every Cyrillic string literal of the app's C# (but pieces of a concatenation, which never
    /// reach T whole) and every Cyrillic text attribute of its XAML.
    /// </summary>
    private static IEnumerable<string> SourceStrings()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "IxleRen.slnx"))) root = root.Parent!;
        var src = Path.Combine(root.FullName, "002_IxleRen", "src");
        var found = new HashSet<string>();
        foreach (var file in Directory.EnumerateFiles(src, "*.cs", SearchOption.AllDirectories))
        {
            var tree = CSharpSyntaxTree.ParseText(File.ReadAllText(file));
            foreach (var literal in tree.GetRoot().DescendantNodes().OfType<LiteralExpressionSyntax>())
            {
                if (literal.IsKind(SyntaxKind.StringLiteralExpression)
                    && literal.Parent is not BinaryExpressionSyntax { RawKind: (int)SyntaxKind.AddExpression }
                    && Cyrillic.IsMatch(literal.Token.ValueText))
                {
                    found.Add(literal.Token.ValueText);
                }
            }
        }

        foreach (var file in Directory.EnumerateFiles(src, "*.xaml", SearchOption.AllDirectories))
        {
            foreach (var attribute in XDocument.Load(file).Descendants().Attributes())
            {
                if (XamlTextAttributes.Contains(attribute.Name.LocalName) && !attribute.Value.StartsWith('{') && Cyrillic.IsMatch(attribute.Value))
                {
                    found.Add(attribute.Value);
                }
            }
        }

        return found;
    }
}
