using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;

namespace MilaTix
{
    // ------------------ Класс приложения ------------------
    public partial class App : Application
    {
        /// <summary>
        /// Passing this as the first argument makes startup shut down right after taking the
        /// single-instance mutex, before any window opens.
        /// </summary>
        private const string UpdateArg = "/update";
        private const string CleanupArg = "/cleanup-tokens";
        private static Mutex? _singleInstanceMutex;
        public static void Log(string message)
        {
            Logger.Write(message);
        }

        public static void LogException(string operation, Exception exception)
        {
            Logger.Write($"Ошибка: {operation}: {exception.GetType().Name}: {exception.Message}\n{exception}");
        }

        public static void ShowTechnicalError(string operation, Exception exception)
        {
            LogException(operation, exception);
            var window = new TechnicalErrorWindow(operation, exception.Message)
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            window.ShowDialog();
        }

        /// <summary>
        /// Starts a hidden copy of this executable that waits for the current process to exit and
        /// then deletes the given files. Blank paths are dropped, so the child only receives real
        /// file arguments after the process id.
        /// </summary>
        public static void StartTokenCleanupWatcher(params string[] tokenFiles)
        {
            var exePath = Environment.ProcessPath
                          ?? Process.GetCurrentProcess().MainModule?.FileName
                          ?? throw new InvalidOperationException("Не удалось определить путь к лаунчеру.");
            var startInfo = new ProcessStartInfo
            {
                FileName = exePath,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // Argument order is fixed: the marker first, the watched process id second, then
            // files. CleanupTokensAfterProcessExit reads them at exactly these positions.
            startInfo.ArgumentList.Add(CleanupArg);
            startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
            foreach (var file in tokenFiles)
            {
                if (!string.IsNullOrWhiteSpace(file))
                    startInfo.ArgumentList.Add(file);
            }
            Process.Start(startInfo);
        }

        /// <summary>
        /// Runs in the helper process. If the id is missing or not a number it does nothing, so
        /// files are never deleted while the parent might still be using them.
        /// </summary>
        private static void CleanupTokensAfterProcessExit(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[1], out var watchedProcessId))
                return;

            // Polls every 500 ms. GetProcessById throws ArgumentException once the process is
            // gone, so an exited parent also ends the loop.
            while (true)
            {
                try
                {
                    using var process = Process.GetProcessById(watchedProcessId);
                    if (process.HasExited)
                        break;
                }
                catch (ArgumentException)
                {
                    break;
                }
                catch (InvalidOperationException)
                {
                    break;
                }

                Thread.Sleep(500);
            }

            for (var i = 2; i < args.Length; i++)
            {
                var file = args[i];
                // Up to five delete attempts, 100 ms apart, for files still locked right after the
                // parent exits. The fifth failure of any kind is swallowed and the loop moves on
                // to the next file.
                for (var attempt = 1; attempt <= 5; attempt++)
                {
                    try
                    {
                        if (File.Exists(file))
                            File.Delete(file);
                    }
                    catch (IOException) when (attempt < 5)
                    {
                        Thread.Sleep(100);
                        continue;
                    }
                    catch (UnauthorizedAccessException) when (attempt < 5)
                    {
                        Thread.Sleep(100);
                        continue;
                    }
                    catch
                    {
                    }

                    break;
                }
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            try
            {
                // The working directory is set to the executable's folder so relative paths
                // resolve there, including when the process was started from another directory, as
                // the cleanup helper is.
                var processPath = Environment.ProcessPath
                                  ?? Process.GetCurrentProcess().MainModule?.FileName
                                  ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(processPath))
                {
                    var launcherDir = Path.GetDirectoryName(processPath);
                    if (!string.IsNullOrWhiteSpace(launcherDir))
                    {
                        Directory.SetCurrentDirectory(launcherDir);
                        Log($"Путь запуска: {processPath}");
                    }
                }

                // The cleanup helper is checked before the mutex is taken. The parent still holds
                // the mutex, so otherwise the helper would hit the "already running" message.
                if (e.Args.Length > 0 && e.Args[0] == CleanupArg)
                {
                    CleanupTokensAfterProcessExit(e.Args);
                    Shutdown();
                    return;
                }

                // The Global\ prefix makes the mutex span all sessions on the machine. The field
                // keeps a reference to it for the lifetime of the app.
                _singleInstanceMutex = new Mutex(true, "Global\\DalveZoLauncherSingleInstance", out var firstInstance);
                if (!firstInstance)
                {
                    MessageBox.Show("Лаунчер уже запущен. Проверьте область уведомлений (трей).",
                        "DalveZo Launcher", MessageBoxButton.OK, MessageBoxImage.Information);
                    Shutdown();
                    return;
                }

                Log("Приложение запущено.");
                if (e.Args.Length > 0 && e.Args[0] == UpdateArg)
                {
                    Log("Запуск с аргументом /update – завершаем.");
                    Current.Shutdown();
                    return;
                }
                var introPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "intro.mp4");
                if (System.IO.File.Exists(introPath))
                {
                    Log("Запускаем IntroWindow...");
                    var intro = new IntroWindow();
                    intro.Show();
                    Log("IntroWindow показано.");
                }
                else
                {
                    Log("intro.mp4 не найден, открываем окно авторизации.");
                    var login = new LoginWindow();
                    login.Show();
                }
            }
            catch (Exception ex)
            {
                ShowTechnicalError("запуск лаунчера", ex);
                Current.Shutdown();
            }
        }
    }
}
