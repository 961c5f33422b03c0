/*
 * Signs a user in either with email and password or through a device-code flow that opens the site
 * in the browser and polls for tokens. Both paths go through AccountService and, on success, set
 * DialogResult to true and close. The _closed flag, set by the Closed event and by Cancel, is
 * checked after each await. That way a handler resuming after the window has closed touches no
 * controls and no DialogResult. Dragging the window is handled in code, skipping clicks that land
 * on input controls.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using IxleRen.Services;

namespace IxleRen.Windows;

public partial class LoginWindow : Window
{
    private bool _closed;

    public LoginWindow()
    {
        InitializeComponent();
        LogoClip.Rect = new Rect(0, 0, 48, 48);
        Closed += delegate { _closed = true; };

        UiAnimation.PrepareWindowOpen(this);
        Loaded += delegate { UiAnimation.AnimateWindowOpen(this); };
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            Close();
    }

    private void Root_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState != MouseButtonState.Pressed) return;

        // Walks up the visual tree from the clicked element; a click inside a button, text box or
        // password box is left to that control. A non-Visual element ends the walk and the drag
        // goes ahead.
        DependencyObject? source = e.OriginalSource as DependencyObject;
        while (source is not null)
        {
            if (source is System.Windows.Controls.Primitives.ButtonBase ||
                source is System.Windows.Controls.Primitives.TextBoxBase ||
                source is System.Windows.Controls.PasswordBox)
                return;
            source = source is Visual ? VisualTreeHelper.GetParent(source) : null;
        }

        // DragMove can throw if the button is no longer pressed; that failure is ignored.
        try { DragMove(); }
        catch { }
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text?.Trim();
        var password = PasswordBox.Password;
        // The email is trimmed but the password is taken as typed, so a whitespace-only password
        // passes this check.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
        {
            await Dialogs.ShowErrorAsync("Ошибка", "Введите email и пароль.");
            return;
        }

        // Disabled while the request runs so it cannot be sent twice; finally re-enables it only
        // while the window is still open.
        LoginBtn.IsEnabled = false;
        try
        {
            var (ok, msg) = await AccountService.LoginAsync(email, password);
            if (ok && !_closed)
            {
                DialogResult = true;
                Close();
                return;
            }
            if (!ok && !_closed)
                await Dialogs.ShowErrorAsync("Ошибка", msg ?? "Не удалось войти.");
        }
        finally
        {
            if (!_closed)
                LoginBtn.IsEnabled = true;
        }
    }

    private async void SiteLogin_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        try
        {
            var (ok, code, err) = await AccountService.BeginDeviceLoginAsync();
            if (!ok || string.IsNullOrEmpty(code))
            {
                // An error that mentions a missing object gets an extra hint about running the
                // schema script; the match ignores case.
                var hint = err?.Contains("does not exist", StringComparison.OrdinalIgnoreCase) == true
                    ? LocalizationService.T(" Сначала выполните auth_schema.sql в Supabase.")
                    : "";
                await Dialogs.ShowErrorAsync("Вход через сайт", (err ?? "Не удалось начать вход через сайт.") + hint);
                return;
            }

            StatusText.Text = LocalizationService.T("Открываем страницу входа на сайте…");
            StatusPanel.Visibility = Visibility.Visible;

            try
            {
                // Opens the URL with the shell's default handler. If launching fails, no login
                // can follow, so the error is shown instead of waiting.
                Process.Start(new ProcessStartInfo(AccountService.GetAuthPageUrl(code))
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                StatusPanel.Visibility = Visibility.Collapsed;
                await Dialogs.ShowErrorAsync("Вход через сайт", ex.Message);
                return;
            }

            StatusText.Text = LocalizationService.T("Ожидание входа на сайте…");

            // Polls every 2 seconds for up to 5 minutes, about 150 rounds; the deadline is checked
            // before each wait, so the last poll can come up to 2 seconds after it.
            var deadline = DateTime.UtcNow.AddMinutes(5);
            while (!_closed && DateTime.UtcNow < deadline)
            {
                await System.Threading.Tasks.Task.Delay(2000);
                // Closing the window during the wait ends polling without another request.
                if (_closed) return;

                // A result that fails the check below just leads to the next round.
                var poll = await AccountService.PollDeviceLoginAsync(code);
                // The access token and the user id must be non-empty. The refresh token is passed
                // on as returned.
                if (poll is { } tokens &&
                    !string.IsNullOrEmpty(tokens.access) &&
                    !string.IsNullOrEmpty(tokens.userId))
                {
                    // Best-effort cleanup; never block login completion on this request.
                    _ = AccountService.DeleteDeviceLoginAsync(code);

                    // A failed completion ends polling with an error rather than retrying.
                    var (finishOk, finishErr) = await AccountService.CompleteDeviceLoginAsync(
                        tokens.access,
                        tokens.refresh,
                        tokens.userId);
                    if (finishOk)
                    {
                        if (!_closed)
                        {
                            DialogResult = true;
                            Close();
                        }
                        return;
                    }

                    if (!_closed)
                    {
                        StatusPanel.Visibility = Visibility.Collapsed;
                        await Dialogs.ShowErrorAsync("Вход через сайт", finishErr ?? "Не удалось войти.");
                    }

                    return;
                }
            }

            if (_closed) return;

            StatusPanel.Visibility = Visibility.Collapsed;
            await Dialogs.ShowErrorAsync("Вход через сайт", "Время ожидания вышло. Попробуйте ещё раз.");
        }
        finally
        {
            if (!_closed)
                SetBusy(false);
        }
    }

    /// <summary>
    /// Cancel is disabled too, so during site login Escape still closes the window, and the loop
    /// then stops through _closed.
    /// </summary>
    private void SetBusy(bool busy)
    {
        SiteLoginBtn.IsEnabled = !busy;
        LoginBtn.IsEnabled = !busy;
        CancelBtn.IsEnabled = !busy;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Set before Close so any handler resuming from an await already sees the window as
        // closed.
        _closed = true;
        DialogResult = false;
        Close();
    }
}
