/*
 * Keeps a shell tray icon alive while any background feature is on, and manages the per-user
 * autostart entry. SyncWithSettings is the entry point: it reloads the settings and adds the icon,
 * refreshes its tooltip or removes it. EnsureTrayIcon creates a hidden HwndSource whose hook,
 * WndProc, receives the icon's mouse callbacks and the taskbar-recreated broadcast. WndProc hands
 * work to the WPF dispatcher, which restores the main window, opens the menu window or runs
 * another sync. ExitApplication tears down the overlay, the icon, the sink window and any owned
 * icon handle, in that order, before shutting down WPF.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;

namespace IxleRen.Services
{
    /// <summary>
    /// Хост системного трея и автозапуска без сторонних пакетов.
    /// Использует Shell_NotifyIcon напрямую (shell32.dll) и HwndSource для
    /// получения оконных сообщений. Поддерживаются: балун-уведомления,
    /// меню по правому клику, восстановление окна по клику,
    /// выход из приложения с полным освобождением ресурсов.
    /// </summary>
    public static class TrayService
    {
        /// <summary>
        /// Per-user Run key, whose values Windows launches at logon; RunValueName is the single
        /// value this class reads, writes and deletes.
        /// </summary>
        private const string RunRegKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunValueName = "G-Score";

        private const int WM_USER = 0x0400;
        /// <summary>
        /// Private callback id for the icon, 0x0400 + 0x00CA = 0x04CA; being above WM_USER keeps it
        /// clear of system message numbers.
        /// </summary>
        private const int WM_TRAYMESSAGE = WM_USER + 0x00CA;

        private const int WM_LBUTTONUP = 0x0202;
        private const int WM_LBUTTONDBLCLK = 0x0203;
        private const int WM_RBUTTONUP = 0x0205;
        private const int WM_CONTEXTMENU = 0x007B;

        private const uint NIM_ADD = 0x00000000;
        private const uint NIM_MODIFY = 0x00000001;
        private const uint NIM_DELETE = 0x00000002;

        private const uint NIF_MESSAGE = 0x00000001;
        private const uint NIF_ICON = 0x00000002;
        private const uint NIF_TIP = 0x00000004;
        private const uint NIF_INFO = 0x00000010;

        private const uint NIIF_INFO = 0x00000001;

        /// <summary>
        /// Field order and the fixed ByValTStr lengths must match the native NOTIFYICONDATAW
        /// layout, because the shell reads the struct by offset and by cbSize.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NotifyIconData
        {
            public int cbSize;
            public IntPtr hWnd;
            public uint uID;
            public uint uFlags;
            public uint uCallbackMessage;
            public IntPtr hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szTip;
            public uint dwState;
            public uint dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string szInfo;
            /// <summary>
            /// One native slot holds either the balloon timeout or the version, depending on the
            /// call; ShowBalloon uses it as the timeout.
            /// </summary>
            public uint uTimeoutOrVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szInfoTitle;
            public uint dwInfoFlags;
            public Guid guidItem;
            public IntPtr hBalloonIcon;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern bool Shell_NotifyIconW(uint dwMessage, ref NotifyIconData lpData);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr ExtractAssociatedIconW(IntPtr hInst, string lpIconPath, ref ushort lpiIcon);

        [DllImport("user32.dll")]
        private static extern IntPtr LoadIcon(IntPtr hInstance, IntPtr lpIconName);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegisterWindowMessageW(string lpString);

        /// <summary>
        /// Sent to top-level windows once the taskbar exists, after login or an Explorer restart.
        /// Registered with the sink window.
        /// </summary>
        private static int _taskbarCreatedMessage;

        private static HwndSource? _hwndSource;
        private static IntPtr _hIcon;
        /// <summary>
        /// True only when the handle came from ExtractAssociatedIconW; the shared LoadIcon handle
        /// must not be passed to DestroyIcon.
        /// </summary>
        private static bool _ownsIcon;
        /// <summary>
        /// Guards every NIM_MODIFY and NIM_DELETE, so those calls are skipped unless an add has
        /// succeeded.
        /// </summary>
        private static bool _iconAdded;
        private static bool _forceExit;

        public static bool ForceExit => _forceExit;

        /// <summary>
        /// Приложению есть смысл оставаться в системном трее, только если
        /// включены фоновые функции из настроек процессов или запущен оверлей.
        /// </summary>
        public static bool HasActiveBackgroundFeatures()
        {
            // Settings are reloaded on each call, so the answer follows whatever was last saved.
            var settings = ProcessTweaksStore.Load();
            return settings.RequiresBackgroundTray || OverlayService.IsRunning;
        }

        public static List<string> GetActiveFeatureNames()
        {
            // The list order is fixed and feeds both the tooltip and the activation balloon.
            var settings = ProcessTweaksStore.Load();
            var names = new List<string>();
            if (settings.AutoPriorityEnabled) names.Add(LocalizationService.TF("Авто-приоритет ({0})", settings.AutoPriorityProcess));
            if (settings.AffinityEnabled) names.Add(LocalizationService.TF("Только физические ядра ({0})", settings.AffinityProcess));
            if (settings.AutoRamThresholdEnabled) names.Add(LocalizationService.TF("Автоочистка ОЗУ (> {0}%)", settings.AutoRamThresholdPercent));
            if (settings.AutoRamOnGameLaunchEnabled) names.Add(LocalizationService.T("Автоочистка ОЗУ при запуске игр"));
            if (OverlayService.IsRunning) names.Add("G-Score Overlay");
            return names;
        }

        /// <summary>
        /// Вызывается после сохранения настроек. Гарантирует, что иконка в
        /// трее добавлена, только если есть активные фоновые функции — в
        /// противном случае убирает её и выключает автозапуск.
        /// </summary>
        public static void SyncWithSettings(bool notifyIfActivated = false)
        {
            try
            {
                if (HasActiveBackgroundFeatures())
                {
                    // Captured before EnsureTrayIcon so the balloon fires only on the change from
                    // no icon to icon, and not on repeated syncs or the re-add after a taskbar
                    // restart.
                    bool wasAdded = _iconAdded;
                    EnsureTrayIcon();
                    UpdateTooltip();
                    if (notifyIfActivated && !wasAdded)
                    {
                        string info = string.Join(", ", GetActiveFeatureNames());
                        ShowBalloon(LocalizationService.T("Фоновый режим G-Score активен"),
                            LocalizationService.TF("Включены фоновые функции ({0}). При закрытии окна твикер останется работать в системном трее.", info));
                    }
                }
                else
                {
                    RemoveTrayIcon();
                    // Автозапуск сам по себе больше не держит приложение в фоне,
                    // но при закрытии окна без активных фоновых функций иконка
                    // не появится, и автозапуск бессмысленен — выключаем.
                    if (GetAutostartEnabled()) SetAutostartEnabled(false);
                }
            }
            catch
            {
                // Иконка трея — вспомогательный элемент, не блокируем процесс.
            }
        }

        public static void ShowBalloon(string title, string message)
        {
            try
            {
                // Without an added icon there is nothing to attach a balloon to, so the call
                // quietly does nothing.
                if (!_iconAdded || _hwndSource is null) return;
                var data = CreateBaseData();
                // NIF_TIP is sent as well, so the tooltip is refreshed from the current features
                // together with the balloon.
                data.uFlags = NIF_INFO | NIF_TIP;
                // Limits leave room inside the 64- and 256-character native buffers, including the
                // terminating null.
                data.szInfoTitle = Truncate(title, 60);
                data.szInfo = Truncate(message, 250);
                data.dwInfoFlags = NIIF_INFO;
                data.uTimeoutOrVersion = 4000;
                Shell_NotifyIconW(NIM_MODIFY, ref data);
            }
            catch
            {
                // Balloon — опциональное уведомление.
            }
        }

        private static void EnsureTrayIcon()
        {
            if (_iconAdded) return;

            // The sink window and its hook are created once and reused across removes and re-adds;
            // the TaskbarCreated id is registered at the same time so WndProc can recognise it.
            if (_hwndSource is null)
            {
                // A zero-size window with no style stays invisible and only serves as the message
                // target named in hWnd.
                _hwndSource = new HwndSource(new HwndSourceParameters("G-ScoreTraySink")
                {
                    Width = 0,
                    Height = 0,
                    WindowStyle = 0,
                });
                _hwndSource.AddHook(WndProc);
                _taskbarCreatedMessage = RegisterWindowMessageW("TaskbarCreated");
            }

            // The icon handle is cached, so a re-add after Explorer restarts reuses it instead of
            // extracting it again.
            if (_hIcon == IntPtr.Zero)
            {
                // Пытаемся взять иконку из ресурсов самого exe — так ярлык
                // визуально совпадает с иконкой программы.
                try
                {
                    string? exePath = Environment.ProcessPath;
                    if (!string.IsNullOrEmpty(exePath))
                    {
                        ushort index = 0;
                        _hIcon = ExtractAssociatedIconW(IntPtr.Zero, exePath, ref index);
                        // Ownership is recorded here so ExitApplication later frees only a handle
                        // this class created.
                        _ownsIcon = _hIcon != IntPtr.Zero;
                    }
                }
                catch { }

                if (_hIcon == IntPtr.Zero)
                {
                    // IDI_APPLICATION — стандартная иконка приложения Windows.
                    _hIcon = LoadIcon(IntPtr.Zero, new IntPtr(32512));
                    _ownsIcon = false;
                }
            }

            var data = CreateBaseData();
            data.uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP;

            // A refused add, such as before the taskbar is ready, leaves the flag clear, so the
            // next call tries again.
            _iconAdded = Shell_NotifyIconW(NIM_ADD, ref data);
        }

        private static void UpdateTooltip()
        {
            if (!_iconAdded || _hwndSource is null) return;
            var data = CreateBaseData();
            data.uFlags = NIF_TIP;
            Shell_NotifyIconW(NIM_MODIFY, ref data);
        }

        public static void RemoveTrayIcon()
        {
            if (!_iconAdded || _hwndSource is null) return;
            try
            {
                var data = CreateBaseData();
                Shell_NotifyIconW(NIM_DELETE, ref data);
            }
            catch { }
            finally
            {
                _iconAdded = false;
            }
        }

        /// <summary>
        /// Rebuilt on every call from the current settings, so NIM_ADD, NIM_MODIFY and NIM_DELETE
        /// all carry an up-to-date tooltip. The shell identifies the icon by the hWnd and uID pair,
        /// so both must stay the same for every call.
        /// </summary>
        private static NotifyIconData CreateBaseData()
        {
            var features = GetActiveFeatureNames();
            string tipBase = features.Count > 0
                ? "G-Score for PC — " + string.Join(", ", features)
                : "G-Score for PC";

            return new NotifyIconData
            {
                cbSize = Marshal.SizeOf<NotifyIconData>(),
                hWnd = _hwndSource?.Handle ?? IntPtr.Zero,
                uID = 1,
                uCallbackMessage = WM_TRAYMESSAGE,
                hIcon = _hIcon,
                szTip = Truncate(tipBase, 120),
                szInfo = string.Empty,
                szInfoTitle = string.Empty,
            };
        }

        /// <summary>
        /// Strings longer than the limit keep maxLength - 1 characters plus an ellipsis. For
        /// example, ("abcdef", 4) gives "abc…", exactly 4 characters. Null or empty input becomes
        /// an empty string.
        /// </summary>
        private static string Truncate(string value, int maxLength)
            => string.IsNullOrEmpty(value) ? string.Empty : (value.Length <= maxLength ? value : value.Substring(0, maxLength - 1) + "…");

        private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_TRAYMESSAGE)
            {
                // The low word of lParam carries the mouse message from the icon; for example,
                // 0x0202 becomes WM_LBUTTONUP.
                int clientMessage = (int)(lParam.ToInt64() & 0xFFFF);

                if (clientMessage == WM_LBUTTONUP || clientMessage == WM_LBUTTONDBLCLK)
                {
                    handled = true;
                    // Work is queued on the dispatcher, so the window procedure returns at once
                    // instead of creating windows inside the shell callback.
                    Application.Current?.Dispatcher.BeginInvoke(new Action(RestoreMainWindow));
                }
                else if (clientMessage == WM_CONTEXTMENU || clientMessage == WM_RBUTTONUP)
                {
                    handled = true;
                    Application.Current?.Dispatcher.BeginInvoke(new Action(OpenTrayMenu));
                }
            }
            else if (msg == _taskbarCreatedMessage && msg != 0)
            {
                // A new taskbar has no icon of ours: it is added again if the features still ask
                // for it.
                _iconAdded = false;
                Application.Current?.Dispatcher.BeginInvoke(new Action(() => SyncWithSettings()));
            }

            return IntPtr.Zero;
        }

        private static void OpenTrayMenu()
        {
            try
            {
                // Закрываем предыдущий экземпляр меню, если он ещё открыт —
                // иначе при нескольких быстрых правых кликах по иконке в трее
                // на экране копится куча неактивных окон меню.
                if (_trayMenuWindow is not null)
                {
                    try { _trayMenuWindow.Close(); } catch { }
                    _trayMenuWindow = null;
                }

                // The sink window is brought to the foreground first, so the menu opened from a
                // tray callback is allowed to become active.
                if (_hwndSource is not null)
                    SetForegroundWindow(_hwndSource.Handle);

                _trayMenuWindow = new Windows.TrayMenuWindow();
                // Clears the reference whenever the menu closes by itself, so the next right click
                // does not close a dead window.
                _trayMenuWindow.Closed += (_, _) => _trayMenuWindow = null;
                _trayMenuWindow.Show();
                _trayMenuWindow.Activate();
            }
            catch
            {
                // Меню — вспомогательный интерфейс.
            }
        }

        private static Windows.TrayMenuWindow? _trayMenuWindow;

        public static void RestoreMainWindow()
        {
            var window = Application.Current?.MainWindow;
            if (window is null) return;

            // The main window's own tray-mode restore runs before it is shown, unminimized and
            // activated.
            if (window is MainWindow mainWindow)
            {
                mainWindow.RestoreFromBackgroundTrayMode();
            }

            if (!window.IsVisible)
            {
                window.Show();
            }

            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            window.Activate();
            // Switching Topmost on and then off raises the window above the others without leaving
            // it pinned on top.
            window.Topmost = true;
            window.Topmost = false;
            window.Focus();
        }

        public static void ExitApplication()
        {
            // Set first, so ForceExit already reads true while the rest of the shutdown runs.
            _forceExit = true;

            OverlayService.ShutdownAll();

            // Must run before the sink window is disposed: RemoveTrayIcon returns early without
            // _hwndSource and needs its handle for NIM_DELETE.
            RemoveTrayIcon();

            if (_hwndSource is not null)
            {
                try { _hwndSource.RemoveHook(WndProc); _hwndSource.Dispose(); }
                catch { }
                _hwndSource = null;
            }

            // Only a handle from ExtractAssociatedIconW is destroyed; the LoadIcon handle is left
            // alone.
            if (_ownsIcon && _hIcon != IntPtr.Zero)
            {
                try { DestroyIcon(_hIcon); }
                catch { }
                _hIcon = IntPtr.Zero;
                _ownsIcon = false;
            }

            Application.Current?.Shutdown();
        }

        public static bool GetAutostartEnabled()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunRegKey, writable: false);
                // Enabled means the value exists and is a non-blank string; a missing key, a
                // non-string value or any exception reads as false.
                return key?.GetValue(RunValueName) is string s && !string.IsNullOrWhiteSpace(s);
            }
            catch
            {
                return false;
            }
        }

        public static void SetAutostartEnabled(bool enable)
        {
            try
            {
                // CreateSubKey opens the key, or creates it if it is missing, so enabling works on
                // a profile with no Run key yet.
                using var key = Registry.CurrentUser.CreateSubKey(RunRegKey, writable: true);
                if (key is null) return;

                if (enable)
                {
                    string? exePath = Environment.ProcessPath;
                    if (!string.IsNullOrWhiteSpace(exePath))
                    {
                        // The quotes keep a path with spaces as one argument, and --minimized is
                        // passed to the launched process on each logon.
                        key.SetValue(RunValueName, $"\"{exePath}\" --minimized", RegistryValueKind.String);
                    }
                }
                else
                {
                    // Deleting a value that is not there is not an error, so disabling twice is
                    // harmless.
                    key.DeleteValue(RunValueName, throwOnMissingValue: false);
                }
            }
            catch
            {
                // Доступ к реестру может быть запрещён политикой GPO — игнорируем.
            }
        }
    }
}
