/*
 * Downloads a newer launcher executable next to the running one and hands the file swap to a
 * generated batch script. The Update click calls DownloadAndApplyUpdateAsync, which streams the
 * file to disk. Meanwhile a one-second DispatcherTimer reads the shared byte counters to refresh
 * progress and speed. After the download, the method compares file versions, writes and starts the
 * script, waits, and ends the process; the script then replaces the old file and relaunches it. A
 * failure before the exit reaches the click handler, which re-enables the button.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace MilaTix
{
    public partial class UpdateWindow : Window
    {
        private readonly HttpClient _httpClient = new HttpClient();
        private readonly VersionInfo _updateInfo;
        /// <summary>
        /// The download loop writes _startTime, _totalBytes and _downloadedBytes, and
        /// UpdateProgress reads them on each timer tick; _totalBytes is -1 when the server sends no
        /// length.
        /// </summary>
        private DateTime _startTime;
        private long _totalBytes;
        private long _downloadedBytes;
        /// <summary>
        /// A new timer is created for each download; it is nullable so the click handler's catch
        /// can stop it even if the failure came before it existed.
        /// </summary>
        private DispatcherTimer? _timer;

        /// <summary>
        /// Stays false on every path that shows an error or throws; on success the process exits
        /// before the value could be read.
        /// </summary>
        public bool IsUpdated { get; private set; } = false;

        public UpdateWindow(VersionInfo updateInfo)
        {
            InitializeComponent();
            Localization.Apply(this, SettingsManager.Load().Language);
            _updateInfo = updateInfo;

            VersionText.Text = "Версия: " + updateInfo.Version;
            ChangelogText.Text = "Обновление лаунчера доступно.";
            SizeText.Text = "Размер: вычисляется...";
            StatusText.Text = "Нажмите «Обновить» для начала загрузки";
        }

        /// <summary>
        /// An async void event handler, so exceptions must be caught here; nothing else would
        /// observe them.
        /// </summary>
        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            UpdateButton.IsEnabled = false;
            UpdateButton.Content = "ЗАГРУЗКА...";

            try
            {
                IsUpdated = await DownloadAndApplyUpdateAsync();
            }
            catch (Exception ex)
            {
                _timer?.Stop();
                MessageBox.Show("Ошибка обновления: " + ex.Message, "Ошибка",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // A failed or refused update leaves the button ready for another try.
            if (!IsUpdated)
            {
                StatusText.Text = "Ошибка обновления";
                UpdateButton.IsEnabled = true;
                UpdateButton.Content = "ОБНОВИТЬ";
            }
        }

        private async Task<bool> DownloadAndApplyUpdateAsync()
        {
            // Environment.ProcessPath is tried first, then the main module's file name; an empty
            // result is rejected below rather than used.
            string originalPath = Environment.ProcessPath
                ?? Process.GetCurrentProcess().MainModule?.FileName
                ?? string.Empty;

            if (string.IsNullOrWhiteSpace(originalPath))
                throw new InvalidOperationException("Не удалось определить путь к запущенному лаунчеру.");

            string? directory = Path.GetDirectoryName(originalPath);

            if (string.IsNullOrWhiteSpace(directory))
                throw new InvalidOperationException("Не удалось определить папку лаунчера.");

            string oldFileName = Path.GetFileName(originalPath);
            // This file name must match NEW_FILE in the batch script, which looks for the same
            // name in the same folder.
            string newFilePath = Path.Combine(directory, "DalveZo_Launcher_New.exe");

            App.Log("Оригинальный файл лаунчера: " + originalPath);

            // A leftover from an earlier attempt is removed if possible; a failure is ignored
            // because FileMode.Create below truncates the file, or throws if it is locked.
            if (File.Exists(newFilePath))
            {
                try { File.Delete(newFilePath); } catch { }
            }

            string downloadUrl = _updateInfo.DownloadUrl;
            // Appending the current tick count makes every URL unique, so caches can't return an
            // earlier build: "…/file.exe" becomes "…/file.exe?t=<ticks>", or gets "&t=" when a
            // query already exists.
            downloadUrl = downloadUrl.Contains("?")
                ? downloadUrl + "&t=" + DateTime.Now.Ticks
                : downloadUrl + "?t=" + DateTime.Now.Ticks;

            App.Log("Скачиваем файл по URL: " + downloadUrl);

            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, downloadUrl);
            request.Headers.CacheControl = new CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true,
                MustRevalidate = true
            };

            using HttpResponseMessage response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead);

            response.EnsureSuccessStatusCode();

            // SendAsync returned after the headers only, so Content-Length is readable here while
            // the body is still streaming; when it is absent, -1 makes UpdateProgress show bytes
            // instead of a percentage.
            _totalBytes = response.Content.Headers.ContentLength ?? -1L;
            if (_totalBytes > 0)
            {
                SizeText.Text = "Размер: " + FormatFileSize(_totalBytes);
            }

            // The counters are reset before the timer starts, so the first tick measures only this
            // download.
            _startTime = DateTime.Now;
            _downloadedBytes = 0;
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += Timer_Tick;
            _timer.Start();

            using Stream stream = await response.Content.ReadAsStreamAsync();
            using (FileStream fileStream = new FileStream(
                       newFilePath,
                       FileMode.Create,
                       FileAccess.Write,
                       FileShare.None))
            {
                // Each 128 KB chunk is written and counted before the next read; a zero-byte read
                // marks the end of the stream.
                byte[] buffer = new byte[128 * 1024];

                while (true)
                {
                    int bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length);
                    if (bytesRead <= 0)
                        break;

                    await fileStream.WriteAsync(buffer, 0, bytesRead);
                    _downloadedBytes += bytesRead;
                }

                await fileStream.FlushAsync();
            }

            // Stopped here only on the normal path; on an exception, the click handler stops it.
            _timer.Stop();

            await Task.Delay(300);

            if (!File.Exists(newFilePath))
            {
                MessageBox.Show("Не удалось сохранить файл обновления.", "Ошибка",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // FileVersion comes from the executable's version resource and can be null; TryParse
            // then fails and the update is abandoned.
            string? newVersionText = FileVersionInfo.GetVersionInfo(newFilePath).FileVersion;
            App.Log("Версия скачанного файла: " + newVersionText);

            string currentVersionText =
                FileVersionInfo.GetVersionInfo(originalPath).FileVersion ?? "0.0.0.0";

            if (!Version.TryParse(newVersionText, out Version? newVersion)
                || !Version.TryParse(currentVersionText, out Version? currentVersion))
            {
                MessageBox.Show(
                    "Не удалось распарсить версии: текущая " + currentVersionText + ", скачано " + newVersionText,
                    "Ошибка версии",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return false;
            }

            var normalizedNew = NormalizeVersion(newVersion);
            var normalizedCurrent = NormalizeVersion(currentVersion);

            // Only an identical version is refused; a download that is older or newer proceeds the
            // same way.
            if (normalizedNew == normalizedCurrent)
            {
                MessageBox.Show(
                    "Скачанный файл имеет ту же версию, что и текущий: " + newVersionText,
                    "Ошибка версии",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return false;
            }

            App.Log($"Версии отличаются: текущая {currentVersionText}, скачано {newVersionText}. Файл можно заменить.");

            string logPath = Path.Combine(directory, "updater_log.txt");
            string batchPath = Path.Combine(directory, "update.bat");

            // Batch expands %name%, so a literal % in the file name is doubled to survive as a
            // single %.
            string batchFileName = oldFileName.Replace("%", "%%");

            // The script waits five seconds for this process to end, deletes the old executable,
            // moves the new one into its place, starts it, and deletes itself; each failed check
            // logs and exits with code 1.
            string batchScript =
@"@echo off
setlocal
set ""APP_DIR=%~dp0""
cd /d ""%APP_DIR%""
set ""OLD_FILE=%APP_DIR%" + batchFileName + @"""
set ""NEW_FILE=%APP_DIR%DalveZo_Launcher_New.exe""
set ""LOG_FILE=%APP_DIR%updater_log.txt""
echo %date% %time% - Updater started >> ""%LOG_FILE%""
timeout /t 5 /nobreak >nul
if not exist ""%NEW_FILE%"" (
    echo %date% %time% - New file not found: %NEW_FILE% >> ""%LOG_FILE%""
    exit /b 1
)
echo %date% %time% - Deleting old file >> ""%LOG_FILE%""
del /f /q ""%OLD_FILE%"" >> ""%LOG_FILE%"" 2>&1
if exist ""%OLD_FILE%"" (
    echo %date% %time% - Delete failed: %OLD_FILE% >> ""%LOG_FILE%""
    exit /b 1
)
echo %date% %time% - Moving new file >> ""%LOG_FILE%""
move /y ""%NEW_FILE%"" ""%OLD_FILE%"" >> ""%LOG_FILE%"" 2>&1
if not exist ""%OLD_FILE%"" (
    echo %date% %time% - Move failed: %OLD_FILE% >> ""%LOG_FILE%""
    exit /b 1
)
echo %date% %time% - Launching new launcher >> ""%LOG_FILE%""
start """" /d ""%APP_DIR%"" ""%OLD_FILE%""
echo %date% %time% - Updater finished >> ""%LOG_FILE%""
del /f /q ""%~f0""
";

            File.WriteAllText(batchPath, batchScript, Encoding.UTF8);

            App.Log("Создан BAT-файл: " + batchPath);

            // UseShellExecute lets the .bat run through its file association, and Hidden asks for
            // no visible console window.
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = batchPath,
                WorkingDirectory = directory,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            Process.Start(psi);

            App.Log("BAT-файл запущен, ждём 3 секунды...");
            // This wait plus the exit must finish within the script's five-second timeout, or
            // deleting the old executable can fail while it is still running.
            await Task.Delay(3000);

            App.Log("Лаунчер завершает работу.");
            // Ends the process at once, so neither the return below nor the click handler's
            // follow-up runs after a successful hand-off.
            Environment.Exit(0);
            return true;
        }

        private void Timer_Tick(object? sender, EventArgs e)
        {
            UpdateProgress();
        }

        private void UpdateProgress()
        {
            if (_totalBytes > 0)
            {
                // Multiplying before dividing keeps whole-number precision: 5,242,880 of
                // 20,971,520 bytes gives 524,288,000 / 20,971,520 = 25.
                int value = (int)(_downloadedBytes * 100 / _totalBytes);
                ProgressBar.Value = value;
                StatusText.Text = $"{value}%";
            }
            else
            {
                StatusText.Text =
                    FormatFileSize(_downloadedBytes) + " загружено";
            }

            TimeSpan elapsed = DateTime.Now - _startTime;

            // Speed is the average since _startTime, not the last second's rate: 10 MB after 4 s
            // shows 2.5 МБ/с.
            if (elapsed.TotalSeconds > 0)
            {
                double speedBytes = _downloadedBytes / elapsed.TotalSeconds;
                StatusText.Text +=
                    "  |  " + FormatFileSize((long)speedBytes) + "/с";
            }
        }

        private static Version NormalizeVersion(Version version)
        {
            return new Version(
                version.Major,
                version.Minor,
                version.Build >= 0 ? version.Build : 0,
                version.Revision >= 0 ? version.Revision : 0);
        }

        private string FormatFileSize(long bytes)
        {
            string[] sizes = { "Б", "КБ", "МБ", "ГБ" };
            double len = bytes;
            int order = 0;

            // Divides by 1024 until the value is under 1024 or the largest unit is reached:
            // 1,572,864 bytes becomes "1.5 МБ" and 1024 becomes "1 КБ"; larger sizes stay in ГБ.
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len /= 1024;
            }

            return $"{len:0.##} {sizes[order]}";
        }
    }
}
