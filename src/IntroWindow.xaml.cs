/*
 * Plays intro.mp4 from the application's base directory when the window loads, muted unless the
 * saved settings enable intro sound, and hands over to LoginWindow either when the video ends or
 * as soon as loading fails. Both paths go through OpenLoginWindow, which shuts the application
 * down if the login window cannot be opened.
 */
using System;
using System.IO;
using System.Windows;

namespace MilaTix
{
    public partial class IntroWindow : Window
    {
        public IntroWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                LauncherSettings settings = SettingsManager.Load();
                string videoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "intro.mp4");

                // A missing file is raised as an exception so it takes the same catch path as any
                // other failure, skipping straight to login.
                if (!File.Exists(videoPath))
                {
                    throw new FileNotFoundException("Файл intro.mp4 не найден рядом с лаунчером.", videoPath);
                }

                // Устанавливаем путь к видео и настройки звука
                IntroVideo.Source = new Uri(videoPath, UriKind.Absolute);
                IntroVideo.IsMuted = !settings.IntroSoundEnabled;

                // Запускаем воспроизведение
                IntroVideo.Play();
                App.Log("Интро-видео успешно запущено.");
            }
            catch (Exception ex)
            {
                App.Log($"[ERROR]: Не удалось запустить интро-видео: {ex.Message}");
                
                // Если неудачно — мгновенно открываем окно входа
                OpenLoginWindow();
            }
        }

        private void IntroVideo_MediaEnded(object sender, RoutedEventArgs e)
        {
            // Видео доиграло до конца — переходим к окну авторизации
            OpenLoginWindow();
        }

        private void OpenLoginWindow()
        {
            try
            {
                // Останавливаем медиа, если еще играет
                IntroVideo.Stop();

                // Создаем и показываем окно входа
                LoginWindow loginWindow = new LoginWindow();
                // The login window is shown before this one closes, so an open window exists
                // throughout the switch.
                loginWindow.Show();

                // Закрываем интро-окно
                this.Close();
            }
            catch (Exception ex)
            {
                App.Log($"[FATAL]: Ошибка при переходе к LoginWindow: {ex.Message}");
                MessageBox.Show($"Ошибка запуска окна авторизации:\n{ex.Message}", "Фатальная ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                // Without a login window there is nothing left to continue with, so the error is
                // shown and the application exits.
                Application.Current.Shutdown();
            }
        }
    }
}
