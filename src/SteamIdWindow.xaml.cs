/*
 * Shows a Steam ID in a topmost WPF window tied to a running game process, with a tray icon for
 * hiding and restoring that window. The tray icon is built in the constructor and stays collapsed
 * until the window is hidden; its tooltip follows the displayed ID. The close button, the tray
 * exit item and closing the window all run CloseGameAndExit, which kills the game, disposes the
 * tray icon and brings MainWindow back. The _isClosing flag stops that method and the Closing
 * handler from re-entering each other, and the static IsBanClosing flag lets a close skip that
 * sequence.
 */
using System.Diagnostics;
using System.Windows;
using Hardcodet.Wpf.TaskbarNotification;

namespace MilaTix
{
    public partial class SteamIdWindow
    {
        /// <summary>
        /// Static, so it is shared by every instance; when true, Window_Closing returns without
        /// killing the game or restoring MainWindow.
        /// </summary>
        public static bool IsBanClosing = false;
        private readonly Process _gameProcess;
        private TaskbarIcon? _trayIcon;
        /// <summary>
        /// Whichever of Window_Closing or CloseGameAndExit runs first sets this flag, so the
        /// shutdown sequence runs only once per close.
        /// </summary>
        private bool _isClosing;

        public SteamIdWindow(string steamId, Process gameProcess)
        {
            InitializeComponent();
            // Runs while _trayIcon is still null, so only the text block is set; CreateTrayIcon
            // then reads that text for the tooltip, which is why it must come after.
            UpdateSteamId(steamId);
            _gameProcess = gameProcess;
            CreateTrayIcon();
        }

        public void UpdateSteamId(string steamId)
        {
            // A null, empty or whitespace ID shows a "not found" placeholder, and the tooltip and
            // copy button use that placeholder too.
            SteamIdTextBlock.Text =
                string.IsNullOrWhiteSpace(steamId) ? "Steam ID: не найден" : steamId;

            // The icon is still null during construction, so the tooltip update is skipped there.
            if (_trayIcon != null)
                _trayIcon.ToolTipText = "DalveZo Launcher\nSteam ID: " + SteamIdTextBlock.Text;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Topmost = true;
        }

        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) =>
            DragMove();

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copies the displayed text, so the placeholder is copied when no ID was found.
                Clipboard.SetText(SteamIdTextBlock.Text);
                MessageBox.Show("Steam ID скопирован в буфер обмена!", "Успешно", MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось скопировать: " + ex.Message, "Ошибка", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void MinimizeToTray_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            // Showing the icon keeps the hidden window reachable through a double-click or the
            // Restore menu item.
            if (_trayIcon != null) _trayIcon.Visibility = Visibility.Visible;
        }

        private void ReturnToLauncher_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            if (_trayIcon != null) _trayIcon.Visibility = Visibility.Visible;

            // Brings back only the first MainWindow found. The game keeps running, and this window
            // stays hidden in the tray.
            foreach (Window w in Application.Current.Windows)
            {
                if (w is MainWindow mainWindow)
                {
                    mainWindow.Show();
                    mainWindow.WindowState = WindowState.Normal;
                    mainWindow.Visibility = Visibility.Visible;
                    mainWindow.ShowInTaskbar = true;
                    mainWindow.Activate();
                    break;
                }
            }
        }

        private void CloseGameButton_Click(object sender, RoutedEventArgs e) => CloseGameAndExit();

        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (IsBanClosing || _isClosing)
                return;
            _isClosing = true;
            CloseGameAndExit();
        }

        private void CloseGameAndExit()
        {
            try
            {
                // A null process or one that has already exited is left alone; WaitForExit gives
                // the game up to 3000 ms before the method continues.
                if (_gameProcess != null && !_gameProcess.HasExited)
                {
                    _gameProcess.Kill();
                    _gameProcess.WaitForExit(3000);
                }
            }
            catch
            {
                /* игра могла уже закрыться */
            }

            if (_trayIcon != null)
            {
                _trayIcon.Visibility = Visibility.Collapsed;
                // Disposal happens on every exit path, so the notification-area icon does not
                // outlive the window.
                _trayIcon.Dispose();
            }

            // Unlike ReturnToLauncher_Click, this path shows MainWindow without activating it.
            foreach (Window w in Application.Current.Windows)
            {
                if (w is MainWindow mainWindow)
                {
                    mainWindow.Show();
                    mainWindow.WindowState = WindowState.Normal;
                    mainWindow.Visibility = Visibility.Visible;
                    mainWindow.ShowInTaskbar = true;
                    break;
                }
            }

            // When the call came from Window_Closing, the flag is already set and the window is
            // already closing, so Close is skipped; otherwise setting the flag first makes the
            // resulting Closing event return at once.
            if (!_isClosing)
            {
                _isClosing = true;
                Close();
            }
        }

        private void CreateTrayIcon()
        {
            // Tries the main module path, then Environment.ProcessPath, then an empty string; the
            // icon is taken from that executable.
            var exePath = Process.GetCurrentProcess().MainModule?.FileName ?? Environment.ProcessPath ?? string.Empty;
            // Starts collapsed and only becomes visible when the window is hidden.
            _trayIcon = new TaskbarIcon
            {
                Icon = new System.Drawing.Icon(System.Drawing.Icon.ExtractAssociatedIcon(exePath)!, 32, 32),
                ToolTipText = "DalveZo Launcher\nSteam ID: " + SteamIdTextBlock.Text,
                Visibility = Visibility.Collapsed
            };
            // A double-click and the Restore item restore the window the same way, then collapse
            // the icon again.
            _trayIcon.TrayMouseDoubleClick += (_, _) =>
            {
                Show();
                WindowState = WindowState.Normal;
                Activate();
                if (_trayIcon != null) _trayIcon.Visibility = Visibility.Collapsed;
            };

            var trayMenu = new System.Windows.Controls.ContextMenu();

            var restoreItem = new System.Windows.Controls.MenuItem { Header = "Восстановить" };
            restoreItem.Click += (_, _) =>
            {
                Show();
                WindowState = WindowState.Normal;
                Activate();
                if (_trayIcon != null) _trayIcon.Visibility = Visibility.Collapsed;
            };

            var exitItem = new System.Windows.Controls.MenuItem { Header = "Выйти (закрыть игру)" };
            // Exiting from the tray also kills the game, because it goes through the same shutdown
            // as the close button.
            exitItem.Click += (_, _) => CloseGameAndExit();

            trayMenu.Items.Add(restoreItem);
            trayMenu.Items.Add(exitItem);

            _trayIcon.ContextMenu = trayMenu;
        }
    }
}
