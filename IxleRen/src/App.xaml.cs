/*
 * Starts the WPF application and sets up its crash handling. Global exception hooks are attached
 * first. Settings are then loaded, with theme and UI style forced to fixed values and a blank
 * language set to "en", and saved. Only after that do localization, theming, animations, timer
 * resolution, the overlay and priority watching start from those settings. Exit releases the timer
 * resolution taken at startup.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using IxleRen.Services;

namespace IxleRen
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            DispatcherUnhandledException += OnDispatcherUnhandledException;
            // When ExceptionObject is not an Exception, the cast yields null and WriteErrorLog
            // returns without logging anything.
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
                WriteErrorLog(args.ExceptionObject as Exception);
            // Unobserved task exceptions are only marked observed; they are not logged.
            TaskScheduler.UnobservedTaskException += (_, args) => args.SetObserved();

            AppSettings.EnsureConfigsFolder();
            var settings = AppSettings.Load();
            // These two values replace whatever was stored, on every start, and the Save below
            // writes them back.
            settings.ThemeId = "G-Score";
            settings.UiStyle = "Windows";
            if (string.IsNullOrWhiteSpace(settings.Language))
            {
                settings.Language = "en";
            }
            settings.Save();
            LocalizationService.Initialize(settings.Language);
            XamlLocalizer.Register();
            ThemeApplier.Apply(settings.ThemeId);
            ThemeApplier.ApplyUiStyle(settings.UiStyle);
            // A missing animation setting counts as enabled.
            UiAnimation.Enabled = settings.EnableAnimations.GetValueOrDefault(true);
            MouseTweaksService.InitializeTimerResolutionAtStartup(settings.HighPrecisionTimer);
            OverlayService.InitializeAtStartup();
            ProcessPriorityWatcher.Refresh(false);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Releases the timer resolution that was set up at startup.
            MouseTweaksService.ReleaseTimerResolution();
            base.OnExit(e);
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking the exception handled keeps the application running.
            e.Handled = true;
            // Logging comes before the dialog, so the entry exists even if the message box fails.
            WriteErrorLog(e.Exception);

            try
            {
                MessageBox.Show(
                    LocalizationService.T("Произошла непредвиденная ошибка: ") + e.Exception.Message,
                    LocalizationService.T("Ошибка"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch
            {
                // если MessageBox недоступен — лог всё равно записан
            }
        }

        private static void WriteErrorLog(Exception? ex)
        {
            if (ex is null)
            {
                return;
            }

            AppLogger.Error("Crash", "Unhandled exception", ex);
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "G-Score");
                Directory.CreateDirectory(dir);
                var log = Path.Combine(dir, "errors.log");
                // Each entry is a local-time stamp followed by the exception's full text,
                // including its stack trace.
                var stamp = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}{Environment.NewLine}";
                File.AppendAllText(log, stamp);
            }
            catch
            {
                // если лог тоже упал — не падаем второй раз
            }
        }
    }
}
