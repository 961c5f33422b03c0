using System.Windows;
using IxleRen.Windows;

namespace IxleRen.Services;

public enum DialogKind
{
    Info,
    Error,
    Confirm,
}

/// <summary>
/// Modal messages in the app's own dialog window, owned by the active window. Title and message
/// pass through LocalizationService.T, so callers may hand in source text.
/// </summary>
public static class Dialogs
{
    public static Task ShowInfoAsync(string title, string message)
    {
        Show(title, message, DialogKind.Info);
        return Task.CompletedTask;
    }

    public static Task ShowErrorAsync(string title, string message)
    {
        Show(title, message, DialogKind.Error);
        return Task.CompletedTask;
    }

    public static Task<bool> ShowConfirmAsync(string title, string message) =>
        Task.FromResult(Show(title, message, DialogKind.Confirm));

    private static bool Show(string title, string message, DialogKind kind)
    {
        var dialog = new MessageDialogWindow(LocalizationService.T(title), LocalizationService.T(message), kind);
        var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible);
        if (owner is null)
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        else
        {
            dialog.Owner = owner;
        }

        return dialog.ShowDialog() == true;
    }
}
