using System.Windows;
using System.Windows.Controls;

namespace IxleRen.Services;

/// <summary>
/// Shows the literal texts of XAML (Text, Content, Header, Title, ToolTip, PlaceholderText) in the
/// interface language as each element loads. Bound and code-set text is left alone unless it is
/// still a source string.
/// </summary>
public static class XamlLocalizer
{
    private static readonly (Type Owner, DependencyProperty Property)[] TextProperties =
    {
        (typeof(TextBlock), TextBlock.TextProperty),
        (typeof(ContentControl), ContentControl.ContentProperty),
        (typeof(HeaderedContentControl), HeaderedContentControl.HeaderProperty),
        (typeof(HeaderedItemsControl), HeaderedItemsControl.HeaderProperty),
        (typeof(Window), Window.TitleProperty),
        (typeof(Page), Page.TitleProperty),
        (typeof(FrameworkElement), FrameworkElement.ToolTipProperty),
        (typeof(Wpf.Ui.Controls.TextBox), Wpf.Ui.Controls.TextBox.PlaceholderTextProperty),
    };

    /// <summary>Call once, after LocalizationService.Initialize.</summary>
    public static void Register()
    {
        if (!LocalizationService.HasTable) return;
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => Translate((FrameworkElement)sender)), handledEventsToo: true);
    }

    private static void Translate(FrameworkElement element)
    {
        foreach (var (owner, property) in TextProperties)
        {
            if (!owner.IsInstanceOfType(element)) continue;
            // A binding reads back as its expression, not as a string, and stays untouched. A
            // DataTemplate's literal is not a local value: WPF keeps it apart as ParentTemplate.
            var source = DependencyPropertyHelper.GetValueSource(element, property);
            var value = source.BaseValueSource == BaseValueSource.ParentTemplate && !source.IsExpression
                ? element.GetValue(property) : element.ReadLocalValue(property);
            if (value is string text)
            {
                var translated = LocalizationService.T(text);
                if (!ReferenceEquals(translated, text)) element.SetValue(property, translated);
            }
        }
    }
}
