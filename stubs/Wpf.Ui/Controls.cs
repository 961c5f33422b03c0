// Stand-in for WPF-UI 2.x (Wpf.Ui.Controls): each control is the WPF control it extends, plus the
// members the app sets.
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using Wpf.Ui.Common;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]

namespace Wpf.Ui.Controls;

public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
        nameof(Appearance), typeof(ControlAppearance), typeof(Button),
        new PropertyMetadata(ControlAppearance.Secondary, (d, _) => ((Button)d).ApplyAppearance()));

    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }

    /// <summary>A primary button takes the app's accent fill; a secondary one keeps its own.</summary>
    private void ApplyAppearance()
    {
        // This stub gives a visual only to Primary, by taking the app's brush resource, and clears
        // the background for any other value. WPF-UI styles each appearance through its own
        // control templates.
        if (Appearance == ControlAppearance.Primary)
        {
            SetResourceReference(BackgroundProperty, "App.PrimaryButtonBrush");
        }
        else
        {
            ClearValue(BackgroundProperty);
        }
    }
}

public class ToggleSwitch : System.Windows.Controls.CheckBox
{
}

public class Card : System.Windows.Controls.ContentControl
{
}

public class CardControl : System.Windows.Controls.ContentControl
{
}

/// <summary>An indeterminate ring shows a running bar while work is going on.</summary>
public class ProgressRing : System.Windows.Controls.ProgressBar
{
    /// <summary>
    /// In this stub the ring is a ProgressBar fixed at 6 high, so it draws as a flat bar. WPF-UI's
    /// ProgressRing draws a circular arc.
    /// </summary>
    public ProgressRing()
    {
        Height = 6;
        MinWidth = 120;
    }
}

/// <summary>Shows the glyph of its symbol from the system icon font.</summary>
public class SymbolIcon : System.Windows.Controls.TextBlock
{
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
        new PropertyMetadata(SymbolRegular.Info24, (d, e) => ((SymbolIcon)d).Text = char.ConvertFromUtf32((int)(SymbolRegular)e.NewValue)));

    public SymbolIcon()
    {
        FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
        Text = char.ConvertFromUtf32((int)Symbol);
    }

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }
}

/// <summary>Draws its placeholder text over the box while the box is empty.</summary>
public class TextBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
        nameof(PlaceholderText), typeof(string), typeof(TextBox),
        new PropertyMetadata(string.Empty, (d, _) => ((TextBox)d)._placeholder?.InvalidateVisual()));

    private PlaceholderAdorner? _placeholder;

    public TextBox()
    {
        Loaded += (_, _) =>
        {
            if (_placeholder is null && AdornerLayer.GetAdornerLayer(this) is { } layer)
            {
                _placeholder = new PlaceholderAdorner(this);
                layer.Add(_placeholder);
            }
        };
    }

    public string PlaceholderText
    {
        get => (string)GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    protected override void OnTextChanged(System.Windows.Controls.TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        _placeholder?.InvalidateVisual();
    }

    private sealed class PlaceholderAdorner : Adorner
    {
        private readonly TextBox box;

        public PlaceholderAdorner(TextBox box) : base(box)
        {
            this.box = box;
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (!string.IsNullOrEmpty(box.Text) || string.IsNullOrEmpty(box.PlaceholderText))
            {
                return;
            }

            var text = new FormattedText(box.PlaceholderText, CultureInfo.CurrentUICulture, box.FlowDirection,
                new Typeface(box.FontFamily, box.FontStyle, box.FontWeight, box.FontStretch), box.FontSize,
                box.Foreground, VisualTreeHelper.GetDpi(box).PixelsPerDip);
            drawingContext.PushOpacity(0.6);
            drawingContext.DrawText(text, new Point(box.Padding.Left + box.BorderThickness.Left + 3, (box.ActualHeight - text.Height) / 2));
            drawingContext.Pop();
        }
    }
}
