using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxleRen.Pages;
using IxleRen.Services;
using IxleRen.Windows;

namespace IxleRen
{
    // The main window: a sidebar of the pages this program has and the frame that shows them.
    // Closing it while background features run (overlay, process tweaks) keeps the app in the tray.
    public partial class MainWindow : Window
    {
        private string? _currentTag;

        public MainWindow()
        {
            InitializeComponent();
            // The start page appears without the entrance animation.
            NavigateByTag("benchmark", animated: false);
            // Subscribed before Initialize, so a change raised during Initialize is shown too.
            // BeginInvoke lets the event be raised from any thread.
            AccountService.AccountChanged += (_, _) => Dispatcher.BeginInvoke(ShowAccount);
            AccountService.Initialize();
            // Shows the state as it is now. Later changes arrive through the event above.
            ShowAccount();
            // The update check waits until the window has loaded and runs in the background of the
            // UI.
            Loaded += async (_, _) => await CheckForUpdateAsync();

            // Autostart passes --minimized: start straight in the tray, without showing the window.
            // Without a background feature there is no tray icon to come back through.
            if (Environment.GetCommandLineArgs().Contains("--minimized", StringComparer.OrdinalIgnoreCase)
                && TrayService.HasActiveBackgroundFeatures())
            {
                WindowState = WindowState.Minimized;
                ShowInTaskbar = false;
                // Hiding waits for Loaded, which comes after the window has been shown.
                Loaded += (_, _) => EnterBackgroundTrayMode();
            }
        }

        /// <summary>Shows the page of a route; routes with no page in this program are ignored.</summary>
        public void NavigateByTag(string tag, bool animated = true)
        {
            // Each visit builds a new page. A tag with no case here yields null and is ignored.
            Page? page = tag switch
            {
                "benchmark" => new BenchmarkPage(),
                "overlay" => new OverlayPage(),
                "systemrecovery" => new SystemRecoveryPage(),
                "presets" => new PresetsPage(),
                _ => null,
            };
            if (page is null)
            {
                return;
            }

            ShowPage(tag, page, animated);
        }

        /// <summary>Shows the presets with this one marked (opened from the search).</summary>
        public void OpenPreset(string presetId)
        {
            // Always builds a fresh page so the highlight applies, and shows it without animation.
            ShowPage("presets", new PresetsPage(presetId), animated: false);
        }

        /// <summary>Undoes the tray mode before TrayService shows and activates the window again.</summary>
        public void RestoreFromBackgroundTrayMode()
        {
            ShowInTaskbar = true;
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Closing becomes hiding to the tray while a background feature runs. ForceExit is the
            // way past this to a real close.
            if (!TrayService.ForceExit && TrayService.HasActiveBackgroundFeatures())
            {
                e.Cancel = true;
                EnterBackgroundTrayMode();
                return;
            }

            base.OnClosing(e);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // The modifiers must be exactly Ctrl, so Ctrl+Shift+K does not open the search.
            // Handling it in the preview stage stops a focused text box from receiving the K.
            if (e.Key == Key.K && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                OpenSearch();
                return;
            }

            base.OnPreviewKeyDown(e);
        }

        private void Search_Click(object sender, RoutedEventArgs e) => OpenSearch();

        private void OpenSearch()
        {
            // Modeless. Owner keeps it above this window.
            new SearchWindow { Host = this, Owner = this }.Show();
        }

        private void ShowAccount()
        {
            AccountButton.Content = AccountService.Current is { } account
                ? LocalizationService.TF("{0} · выйти", account.DisplayName)
                : LocalizationService.T("Войти в аккаунт");
        }

        private void Account_Click(object sender, RoutedEventArgs e)
        {
            if (AccountService.IsLoggedIn)
            {
                AccountService.Logout();
            }
            else
            {
                new LoginWindow { Owner = this }.ShowDialog();
            }
        }

        private async void PublishConfig_Click(object sender, RoutedEventArgs e)
        {
            var picker = new Microsoft.Win32.OpenFileDialog
            {
                InitialDirectory = AppSettings.EnsureConfigsFolder(),
                Filter = LocalizationService.T("Конфиг G-Score (*.json)|*.json"),
            };
            if (picker.ShowDialog(this) != true)
            {
                return;
            }

            var choice = new PublishConfigWindow(Path.GetFileName(picker.FileName)) { Owner = this };
            // Both a cancelled dialog and a dialog that set no choice abort the publish.
            if (choice.ShowDialog() != true || choice.ResultIsPrivate is not bool isPrivate)
            {
                return;
            }

            var (ok, error) = await AccountService.PublishConfigAsync(picker.FileName, isPrivate);
            if (ok)
            {
                await Dialogs.ShowInfoAsync("Готово", "Конфиг опубликован.");
            }
            else
            {
                await Dialogs.ShowErrorAsync("Ошибка", error ?? "Не удалось опубликовать конфиг.");
            }
        }

        private void FakeBsod_Click(object sender, RoutedEventArgs e)
        {
            new FakeBsodWindow().Show();
        }

        private async Task CheckForUpdateAsync()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "2.0.0";
            var update = await UpdateCheckerService.CheckAsync(version);
            if (update.Status == UpdateCheckerService.UpdateStatus.UpdateAvailable)
            {
                await Dialogs.ShowInfoAsync("Доступно обновление",
                    LocalizationService.TF("Вышла версия {0} (у вас {1}).\n{2}", update.LatestVersion, version, update.Url));
            }
        }

        private void EnterBackgroundTrayMode()
        {
            // Hidden first and removed from the taskbar, then the tray is synced and the process's
            // memory trimmed while nothing is on screen.
            Hide();
            ShowInTaskbar = false;
            TrayService.SyncWithSettings(notifyIfActivated: true);
            RamCleanerService.TrimOwnProcessMemory();
        }

        private void ShowPage(string tag, Page page, bool animated)
        {
            // The tag is stored before the list selection changes, so the SelectionChanged raised
            // below finds the same tag and does not navigate again.
            _currentTag = tag;
            ContentFrame.Navigate(page);
            if (animated)
            {
                UiAnimation.AnimatePageEntrance(page);
            }

            // With no list item carrying this tag, the selection is cleared.
            NavList.SelectedItem = NavList.Items.OfType<ListBoxItem>().FirstOrDefault(item => Equals(item.Tag, tag));
        }

        private void NavList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips the tag already shown, which also covers the selection set by ShowPage.
            if (NavList.SelectedItem is ListBoxItem { Tag: string tag } && tag != _currentTag)
            {
                NavigateByTag(tag);
            }
        }

        // Pages are created anew on every visit, so the frame keeps no history of old ones.
        private void ContentFrame_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            while (ContentFrame.CanGoBack)
            {
                ContentFrame.RemoveBackEntry();
            }
        }
    }
}
