/*
 * Shows a message whose icon, colours and buttons depend on the DialogKind: Error and the default
 * case set up one OK button, while Confirm also shows a Cancel button. The answer is exposed
 * through Confirmed and DialogResult, which each button and key handler sets to the same value.
 * Theme brushes come from application resources, with built-in fallbacks.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Wpf.Ui.Common;
using IxleRen.Services;

namespace IxleRen.Windows;

public partial class MessageDialogWindow : Window
{
    private readonly bool _isConfirm;

    public bool Confirmed { get; private set; }

    public MessageDialogWindow(string title, string message, DialogKind kind)
    {
        InitializeComponent();
        // Stored so that Escape means no for a question and acknowledged for a notice.
        _isConfirm = kind == DialogKind.Confirm;

        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;

        switch (kind)
        {
            case DialogKind.Error:
                KindIcon.Symbol = SymbolRegular.ErrorCircle24;
                KindIcon.Foreground = TryBrush("App.Danger", Brushes.IndianRed);
                IconBadge.Background = TryBrush("App.DangerSoft", Brushes.Transparent);
                PrimaryBtn.Content = LocalizationService.T("ОК");
                break;
            case DialogKind.Confirm:
                KindIcon.Symbol = SymbolRegular.QuestionCircle24;
                KindIcon.Foreground = TryBrush("App.IconAccent", Brushes.CornflowerBlue);
                IconBadge.Background = TryBrush("App.SurfaceAlt", Brushes.Transparent);
                PrimaryBtn.Content = LocalizationService.T("Да");
                SecondaryBtn.Content = LocalizationService.T("Отмена");
                SecondaryBtn.Visibility = Visibility.Visible;
                break;
            default:
                KindIcon.Symbol = SymbolRegular.Info24;
                KindIcon.Foreground = TryBrush("App.IconAccent", Brushes.CornflowerBlue);
                IconBadge.Background = TryBrush("App.SurfaceAlt", Brushes.Transparent);
                PrimaryBtn.Content = LocalizationService.T("ОК");
                break;
        }

        Loaded += delegate
        {
            UiAnimation.FadeSlideIn(DialogRoot, offsetY: 6);
            // Focusing the primary button makes Enter confirm unless the user moves focus to
            // Cancel.
            PrimaryBtn.Focus();
        };
    }

    /// <summary>
    /// Returns the fallback when there is no Application, the key is missing or the resource is not
    /// a Brush.
    /// </summary>
    private static System.Windows.Media.Brush TryBrush(string key, System.Windows.Media.Brush fallback) =>
        Application.Current?.TryFindResource(key) as System.Windows.Media.Brush ?? fallback;

    private void Root_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            // Failures from DragMove are ignored.
            try { DragMove(); }
            catch { }
        }
    }

    private void PrimaryBtn_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = true;
        DialogResult = true;
        Close();
    }

    private void SecondaryBtn_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = false;
        DialogResult = false;
        Close();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            // Escape answers false for Confirm and true for Error or info dialogs.
            Confirmed = !_isConfirm;
            DialogResult = !_isConfirm;
            Close();
        }
        else if (e.Key == Key.Enter)
        {
            // Enter presses the focused button: Cancel cancels, anything else confirms.
            e.Handled = true;
            // For Error and info kinds the Cancel button is not made visible here, so Enter
            // normally yields true.
            Confirmed = !SecondaryBtn.IsKeyboardFocusWithin;
            DialogResult = Confirmed;
            Close();
        }
    }
}
