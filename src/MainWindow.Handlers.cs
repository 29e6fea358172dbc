using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace MilaTix;

public partial class MainWindow : Window
{
    private async Task RefreshChatAsync()
    {
        // Guards against overlapping refreshes; a call arriving while one is in progress is
        // dropped, not queued.
        if (_chatRefreshInProgress)
            return;

        _chatRefreshInProgress = true;

        try
        {
            var messages = await _firebaseChat.LoadMessagesAsync();

            // The panel is rebuilt from scratch on every refresh, so only the last 100 loaded
            // messages are ever shown.
            ChatMessagesPanel.Children.Clear();

            foreach (var msg in messages.TakeLast(100))
            {
                var messageBorder = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(26, 53, 59)),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10, 7, 10, 7),
                    Margin = new Thickness(0, 0, 0, 8)
                };

                var messageStack = new StackPanel();

                messageStack.Children.Add(new TextBlock
                {
                    Text = "ChatPlayer",
                    Foreground = new SolidColorBrush(Color.FromRgb(56, 245, 208)),
                    FontSize = 11,
                    FontWeight = FontWeights.Bold
                });

                messageStack.Children.Add(new TextBlock
                {
                    Text = msg.Text,
                    Foreground = Brushes.White,
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap
                });

                messageBorder.Child = messageStack;
                ChatMessagesPanel.Children.Add(messageBorder);
            }

            // The count is zero only when no messages were loaded, so the placeholder never
            // appears alongside real messages.
            if (ChatMessagesPanel.Children.Count == 0)
            {
                ChatMessagesPanel.Children.Add(new TextBlock
                {
                    Text = "Чат пуст. Напиши первое сообщение.",
                    Foreground = new SolidColorBrush(Color.FromRgb(110, 133, 140)),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(4, 8, 4, 8)
                });
            }

            ChatScrollViewer.ScrollToEnd();
        }
        catch (Exception ex)
        {
            // Errors are only logged; the panel keeps whatever it held, or is left empty if
            // clearing already happened.
            App.Log("[CHAT] Ошибка обновления сообщений: " + ex.Message);
        }
        finally
        {
            // Reset in finally so a failed load does not block all later refreshes.
            _chatRefreshInProgress = false;
        }
    }
    private void ClickVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (ClickVolumeText != null)
            ClickVolumeText.Text = $"{e.NewValue:P0}";
        // The text label updates even before settings are loaded, but the value is stored and
        // applied only once _settings exists.
        if (_settings is null) return;
        // Clamped to 0..1 so the stored volume stays a valid fraction whatever range the slider
        // reports.
        _settings.ClickSoundVolume = Math.Clamp(e.NewValue, 0, 1);
        ApplyAudioVolume();
        MarkSettingsDirty();
    }

    private void WindowScaleSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (WindowScaleText != null)
            WindowScaleText.Text = $"{e.NewValue:P0}";
    }
    private void SettingsScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (SettingsScrollHint == null) return;

        // The 1-pixel tolerance keeps layout rounding from showing the hint when content fits
        // exactly.
        var canScroll = e.ExtentHeight > e.ViewportHeight + 1;
        SettingsScrollHint.Visibility = canScroll ? Visibility.Visible : Visibility.Collapsed;
        // At the bottom (within 1 pixel) the hint points up; clicking then scrolls up instead of
        // down.
        SettingsScrollHint.Content = e.VerticalOffset >= SettingsScrollViewer.ScrollableHeight - 1 ? "▲" : "▼";
    }

    private void SettingsScrollHint_Click(object sender, RoutedEventArgs e)
    {
        if (SettingsScrollViewer == null) return;

        if (SettingsScrollViewer.VerticalOffset >= SettingsScrollViewer.ScrollableHeight - 1)
        {
            SettingsScrollViewer.LineUp();
        }
        else
        {
            SettingsScrollViewer.LineDown();
        }
    }
    private void ServerToggle_Click(object sender, RoutedEventArgs e)
    {
        PlayClickSound();
        // The two panels are mutually exclusive: opening the server panel unchecks the other-games
        // panel.
        if (ServerPanelToggle.IsChecked == true) OtherGamesPanelToggle.IsChecked = false;
        SetServersBackground(ServerPanelToggle.IsChecked == true);
    }
    private void OtherGamesToggle_Click(object sender, RoutedEventArgs e)
    {
        PlayClickSound();
        if (OtherGamesPanelToggle.IsChecked == true)
        {
            ServerPanelToggle.IsChecked = false;
            // Opening other games closes the server panel and resets its background to match.
            SetServersBackground(false);
        }
    }
    private void Cs16ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        PlayConnectButtonSound();
        // The server address comes from the backend config; the host must parse as a hostname or
        // IP and the port must be within 1..65535, otherwise nothing is launched.
        if (!TryGetServerPort(cs16GameConfig, out var port))
        {
            System.Windows.MessageBox.Show("Backend не вернул корректные параметры CS 1.6.", "Сервер недоступен", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var cs16Exe = ResolveCs16Exe(_settings.Cs16Path);
        if (cs16Exe is null)
        {
            System.Windows.MessageBox.Show("Укажите папку с игрой под кнопкой «Подключиться».", "Путь не указан", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!TryGetLaunchNickname(out var nick)) return;

        try
        {
            App.Log($"Запуск CS 1.6: {cs16GameConfig.ServerIp}:{port}, ник={nick}");
            var start = new ProcessStartInfo(cs16Exe)
            {
                WorkingDirectory = Path.GetDirectoryName(cs16Exe) ?? string.Empty,
                UseShellExecute = false
            };
            // Each argument is added separately through ArgumentList, so a nickname or host is
            // passed as a single argv entry without manual quoting.
            foreach (var argument in new[] { "-game", "cstrike", "+connect", $"{cs16GameConfig.ServerIp}:{port}", "+name", nick })
                start.ArgumentList.Add(argument);
            Process.Start(start);
        }
        catch (Exception ex)
        {
            App.ShowTechnicalError("запуск CS 1.6", ex);
        }
    }

    private async void ServerConnectButton_Click(object sender, RoutedEventArgs e)
    {
        PlayConnectButtonSound();
        // One connect at a time: a second click while the files are checked does nothing.
        if (_connectInProgress) return;

        selectedGameConfig = (sender as FrameworkElement)?.Tag switch
        {
            "chernarus" => chernarusGameConfig,
            "newhorizon" => newHorizonGameConfig,
            "nasdara" => nasdaraGameConfig,
            "test" => testServerGameConfig,
            _ => gameConfig
        };
        if (!TryGetServerPort(selectedGameConfig, out var port))
        {
            System.Windows.MessageBox.Show("Backend не вернул корректные параметры сервера.", "Сервер недоступен", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!TryGetLaunchNickname(out var nick)) return;

        _connectInProgress = true;
        try
        {
            _connectBackgroundVideoPath ??= ExtractEmbeddedMedia("DalveZo.Launcher.Connect.mp4", "connect.mp4");
            ConnectBackgroundVideo.Source = new Uri(_connectBackgroundVideoPath, UriKind.Absolute);
            ConnectBackgroundVideo.Visibility = Visibility.Visible;
            ConnectBackgroundVideo.Play();

            // The check may rewrite files that the seed holds open, so seeding stops first.
            var gameFolder = NormalizeGameFolderPath(_settings.GamePath);
            await TorrentGameDownloader.StopSeedingAsync();
            if (!await VerifyGameFilesAsync(gameFolder))
            {
                ShowLaunchWarning(string.IsNullOrEmpty(_lastVerificationError)
                    ? "Файлы игры не прошли проверку. Попробуйте ещё раз."
                    : _lastVerificationError);
                return;
            }
            _ = TorrentGameDownloader.StartSeedingAsync(gameFolder, _lastVerifiedTorrentUrl);

            using (var response = await PostLauncherRequestAsync("/game/token", JsonSerializer.Serialize(new { serverId = selectedGameConfig.ServerId })))
            {
                if (!response.IsSuccessStatusCode)
                {
                    ShowLaunchWarning(await ApiClient.GetErrorMessageAsync(response, "Запуск игры"));
                    return;
                }
                using var reply = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                _currentGameToken = reply.RootElement.GetProperty("token").GetString() ?? string.Empty;
            }

            var executablePath = TryResolveGameExecutablePath(gameFolder);
            if (executablePath is null)
            {
                ShowLaunchWarning("DayZ_x64.exe не найден. Укажите папку с игрой в настройках.");
                return;
            }
            var executableFolder = Path.GetDirectoryName(executablePath) ?? gameFolder;

            // The token files are deleted by a helper process once the launcher exits.
            _clientLaunchTokenFile = Path.Combine(executableFolder, "launch_token.txt");
            _dayzLaunchTokenFile = Path.Combine(gameFolder, "Profiles", "launch_token.txt");
            _localDayzLaunchTokenFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DayZ", "launch_token.txt");
            _tempGameTokenFile = Path.Combine(Path.GetTempPath(), "dalvezo_launch_token.txt");
            foreach (var tokenFile in new[] { _clientLaunchTokenFile, _dayzLaunchTokenFile, _localDayzLaunchTokenFile, _tempGameTokenFile })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(tokenFile)!);
                File.WriteAllText(tokenFile, _currentGameToken);
            }
            App.StartTokenCleanupWatcher(_clientLaunchTokenFile, _dayzLaunchTokenFile, _localDayzLaunchTokenFile, _tempGameTokenFile);

            App.Log($"Запуск DayZ: {selectedGameConfig.ServerIp}:{port}, ник={nick}");
            var start = new ProcessStartInfo(executablePath)
            {
                WorkingDirectory = executableFolder,
                UseShellExecute = false
            };
            start.ArgumentList.Add($"-connect={selectedGameConfig.ServerIp}");
            start.ArgumentList.Add($"-port={selectedGameConfig.ServerPort}");
            start.ArgumentList.Add($"-name={nick}");
            if (selectedGameConfig.Mods is { Length: > 0 })
                start.ArgumentList.Add($"-mod={string.Join(";", selectedGameConfig.Mods)}");
            foreach (var argument in (selectedGameConfig.ExtraArguments ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries))
                start.ArgumentList.Add(argument);
            _runningGameProcess = Process.Start(start)!;

            // The Steam ID window brings the launcher back.
            _runningGameWindow = new SteamIdWindow(_currentSteamIdFromGse, _runningGameProcess);
            _runningGameWindow.Show();
            Hide();
        }
        catch (Exception ex)
        {
            App.ShowTechnicalError("запуск DayZ", ex);
        }
        finally
        {
            ConnectBackgroundVideo.Stop();
            ConnectBackgroundVideo.Visibility = Visibility.Collapsed;
            _connectInProgress = false;
        }
    }

    private void ShowLaunchWarning(string message)
    {
        new LaunchWarningWindow(message) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// While a check runs the button cancels it; otherwise it hides the panel.
    /// </summary>
    private void VerificationCloseButton_Click(object sender, RoutedEventArgs e)
    {
        PlayClickSound();
        if (_verificationCts != null)
            _verificationCts.Cancel();
        else
            VerificationPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The server address comes from the backend config; the host must parse as a hostname or IP
    /// and the port must be within 1..65535.
    /// </summary>
    private static bool TryGetServerPort(GameConfig? config, out int port)
    {
        port = 0;
        return config is not null &&
               Uri.CheckHostName(config.ServerIp) != UriHostNameType.Unknown &&
               int.TryParse(config.ServerPort, out port) &&
               port is >= 1 and <= 65535;
    }

    /// <summary>
    /// Reads the nickname box. Nicknames are limited to English letters, digits and underscore
    /// before they reach the game's name argument; otherwise a message is shown.
    /// </summary>
    private bool TryGetLaunchNickname(out string nick)
    {
        nick = NickTextBox?.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(nick))
        {
            System.Windows.MessageBox.Show("Введите ник или логин!", "Внимание", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        if (!IsEnglishNickname(nick))
        {
            System.Windows.MessageBox.Show("Никнейм должен содержать только английские буквы, цифры и знак _.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        return true;
    }

    private void UpdateCs16PathStatus()
    {
        if (Cs16PathButton is null) return;
        var valid = ResolveCs16Exe(_settings?.Cs16Path) is not null;
        Cs16PathButton.Content = valid ? "✓ Путь указан" : "Укажите путь к игре";
        Cs16PathButton.Foreground = valid ? new SolidColorBrush(Color.FromRgb(56, 245, 208)) : new SolidColorBrush(Color.FromRgb(245, 166, 35));
        // _settings is null-checked above only for validation; valid implies ResolveCs16Exe saw a
        // path, so _settings is non-null here.
        Cs16PathButton.ToolTip = valid ? _settings.Cs16Path : "Выберите папку с игрой";
    }

    private static string? ResolveCs16Exe(string? folder)
    {
        // Blank or nonexistent folders return null before any file check, which is what makes a
        // null setting read as "no path".
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return null;
        // Names are tried in order and the first existing file wins, so cs.exe takes priority over
        // hl.exe and cstrike.exe.
        return new[] { "cs.exe", "hl.exe", "cstrike.exe" }.Select(name => Path.Combine(folder, name)).FirstOrDefault(File.Exists);
    }

    private void Cs16PathButton_Click(object sender, RoutedEventArgs e)
    {
        PlayClickSound();
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Выберите папку с Counter-Strike 1.6 (где лежит cs.exe).",
            ShowNewFolderButton = false,
            SelectedPath = _settings.Cs16Path ?? string.Empty
        };

        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        var selected = dialog.SelectedPath.Trim();
        var parent = Path.GetDirectoryName(selected);
        // The chosen folder is tried first, then its parent, so picking a subfolder inside the
        // game directory still resolves; if neither holds an executable, the setting is left
        // unchanged.
        var resolved = ResolveCs16Exe(selected) is not null ? selected : (ResolveCs16Exe(parent) is not null ? parent : null);
        if (resolved is null)
        {
            System.Windows.MessageBox.Show("В выбранной папке не найден cs.exe (или hl.exe). Укажите папку с игрой.", "Неверная папка", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _settings.Cs16Path = resolved;
        SettingsManager.Save(_settings);
        UpdateCs16PathStatus();
    }
    private void SaveSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        PlayClickSound();
        // The click volume is stored as the slider moves, so it is not read again here.
        _settings.BackgroundColor = BackgroundColorTextBox.Text.Trim();
        _settings.AccentColor = AccentColorTextBox.Text.Trim();
        _settings.TextColor = TextColorTextBox.Text.Trim();
        _settings.IntroSoundEnabled = IntroSoundCheckBox.IsChecked == true;
        _settings.WindowScale = WindowScaleSlider.Value;
        _settings.Nickname = NickTextBox.Text.Trim();
        _settings.GamePath = NormalizeGameFolderPath(GamePathTextBox.Text);
        _settings.Language = (LanguageComboBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "ru";
        SettingsManager.Save(_settings);
        ApplySettings();
    }

    /// <summary>
    /// Forgets the saved session and returns to the sign-in window; the launcher keeps running.
    /// </summary>
    private void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        PlayClickSound();
        // Closed before the session is cleared, so the heartbeat revoke still carries the token.
        _loggingOut = true;
        _allowClose = true;
        Close();

        LoginWindow.ClearSession();
        ApiClient.AuthToken = string.Empty;
        ApiClient.RefreshToken = string.Empty;
        UserSession.Clear();

        // The sign-in window that opened this one is only hidden.
        var login = System.Windows.Application.Current.Windows.OfType<LoginWindow>().FirstOrDefault() ?? new LoginWindow();
        login.Show();
    }

    private async void ChatSendButton_Click(object sender, RoutedEventArgs e)
    {
        PlayClickSound();
        try
        {
            await _firebaseChat.SendMessageAsync(ChatInputTextBox.Text);
            ChatInputTextBox.Clear();
            await RefreshChatAsync();
        }
        catch (Exception ex)
        {
            App.Log("[CHAT] Ошибка отправки сообщения: " + ex.Message);
            System.Windows.MessageBox.Show("Не удалось отправить сообщение: " + ex.Message, "Чат", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CloseSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        PlayClickSound();
        SettingsPanelToggle.IsChecked = false;
    }

    private void OpenLogsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Created first so Explorer opens an existing folder even before any log was written.
            Directory.CreateDirectory(Logger.LogDirectory);
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{Logger.LogDirectory}\"",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            App.ShowTechnicalError("открытие папки логов", ex);
        }
    }

    private void TechnicalSupportButton_Click(object sender, RoutedEventArgs e)
    {
        PlayClickSound();
        App.Log("Переход в техническую поддержку Discord, канал: 100000000000000001");
        try
        {
            Process.Start(new ProcessStartInfo("https://discord.example/support") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            App.ShowTechnicalError("открытие технической поддержки", ex);
        }
    }

    private void SocialButton_Click(object sender, RoutedEventArgs e)
    {
        PlayClickSound();
        if (sender is not Button button || button.ToolTip is null) return;
        // The button's tooltip text selects the link; an unknown tooltip maps to an empty URL and
        // the click does nothing.
        string url = button.ToolTip.ToString() switch
        {
            "Discord" => "https://discord.example/community",
            "YouTube" => "https://youtube.example/community",
            "VKontakte" => "https://vk.example/community",
            "Telegram" => "https://telegram.example/community",
            _ => ""
        };
        if (string.IsNullOrEmpty(url)) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { App.ShowTechnicalError("открытие социальной сети", ex); }
    }

    private void VipPurchaseButton_Click(object sender, RoutedEventArgs e)
    {
        PlayClickSound();
        App.Log("Переход к покупке V.I.P аккаунта, канал Discord: 100000000000000002");
        try
        {
            Process.Start(new ProcessStartInfo("https://discord.example/channels/@me/100000000000000002") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            App.ShowTechnicalError("открытие раздела покупки V.I.P", ex);
        }
    }
    private void StartNewsTimer()
    {
        _newsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _newsTimer.Tick += NewsTimer_Tick;
        _newsTimer.Start();
    }

    private void NewsTimer_Tick(object? sender, EventArgs e)
    {
        // Decremented before the check, so a start value of N shows N-1 first and the close button
        // appears after N ticks.
        _newsSecondsLeft--;

        if (_newsSecondsLeft > 0)
        {
            NewsCountdownText.Text = $"Закрыть можно через {_newsSecondsLeft} сек";
            return;
        }

        // The timer stops once the count reaches zero or below, so the countdown never goes
        // negative on screen.
        _newsTimer?.Stop();

        NewsCountdownText.Visibility = Visibility.Collapsed;
        CloseNewsButton.Visibility = Visibility.Visible;
    }
    private void CloseNewsButton_Click(object sender, RoutedEventArgs e)
    {
        NewsPanel.Visibility = Visibility.Collapsed;
    }
    private void BrowseFolderButton_Click(object sender, RoutedEventArgs e)
    {
        PlayClickSound();
        using var dialog = new System.Windows.Forms.FolderBrowserDialog();
        dialog.Description = "Выберите папку с игрой. Лаунчер сам найдет DayZ_x64.exe.";
        dialog.ShowNewFolderButton = true;

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            try
            {
                var currentPath = dialog.SelectedPath.Trim();

                if (!string.IsNullOrEmpty(currentPath) && GamePathTextBox != null)
                {
                    // If an executable is found, its path is reduced to the containing folder;
                    // otherwise the selected folder is stored as chosen.
                    var normalizedPath = NormalizeGameFolderPath(TryResolveGameExecutablePath(currentPath) ?? currentPath);
                    GamePathTextBox.Text = normalizedPath;
                    _settings.GamePath = normalizedPath;
                    SettingsManager.Save(_settings);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Не удалось определить папку: " + ex.Message,
                    "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    private void ClearDayzClientCacheButton_Click(object sender, RoutedEventArgs e)
    {
        PlayClickSound();
        // Deleting while the game runs would hit locked files and throw partway, so a running
        // DayZ_x64 process blocks the whole operation.
        if (Process.GetProcessesByName("DayZ_x64").Length > 0)
        {
            System.Windows.MessageBox.Show("Сначала закройте DayZ, затем повторите очистку.", "DayZ запущен", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (System.Windows.MessageBox.Show("Удалить RPT/crash-логи DayZ и кэш модов клиента? Установленные моды и файлы игры не будут удалены.", "Очистка кэша DayZ", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            var gameAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DayZ");
            var removedObjects = 0;
            // Only top-level files are scanned: .RPT logs and names starting "crash_", compared
            // case-insensitively; a missing DayZ folder yields an empty list rather than an
            // exception.
            var oldLogs = Directory.Exists(gameAppData) ? Directory.EnumerateFiles(gameAppData, "*", SearchOption.TopDirectoryOnly).Where(path => string.Equals(Path.GetExtension(path), ".RPT", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(path).StartsWith("crash_", StringComparison.OrdinalIgnoreCase)).ToList() : new List<string>();
            foreach (var file in oldLogs) { File.Delete(file); removedObjects++; }
            // DataCache is deleted recursively and counted as one object however many files it
            // holds, so the count reports files plus at most one folder.
            var dataCache = Path.Combine(gameAppData, "DataCache"); if (Directory.Exists(dataCache)) { Directory.Delete(dataCache, true); removedObjects++; }
            System.Windows.MessageBox.Show(removedObjects == 0 ? "Кэш DayZ-клиента уже пуст." : "Кэш DayZ-клиента очищен.", "Очистка кэша DayZ", MessageBoxButton.OK, MessageBoxImage.Information);
            App.Log($"[CACHE] Очищен кэш DayZ-клиента: {gameAppData}. Удалено объектов: {removedObjects}");
        }
        catch (Exception exception)
        {
            App.LogException("очистка кэша DayZ-клиента", exception);
            System.Windows.MessageBox.Show("Не удалось полностью очистить кэш. Закройте DayZ и попробуйте снова.", "Очистка кэша DayZ", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static string NormalizeGameFolderPath(string configuredPath)
    {
        // Surrounding quotes are removed so a pasted quoted path still matches File.Exists.
        var trimmedPath = configuredPath.Trim().Trim('"');
        if (File.Exists(trimmedPath) &&
            string.Equals(Path.GetFileName(trimmedPath), "DayZ_x64.exe", StringComparison.OrdinalIgnoreCase))
        {
            // Only a path naming DayZ_x64.exe is cut to its folder; other files or folders pass
            // through unchanged.
            return Path.GetDirectoryName(trimmedPath) ?? trimmedPath;
        }

        return trimmedPath;
    }
    private void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (LanguageComboBox is not null)
        {
            var selected = (LanguageComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            // Any tag other than "en" or "uk", including a missing selection, falls back to "ru".
            var lang = selected switch
            {
                "en" => "en",
                "uk" => "uk",
                _ => "ru"
            };
            MarkSettingsDirty();
            Localization.Apply(this, lang);
        }
    }
    private void CopySteamIdButton_Click(object sender, RoutedEventArgs e)
    {
        MarkSettingsDirty();
        PlayClickSound();
        if (ProfileSteamIdText is not null && !string.IsNullOrEmpty(ProfileSteamIdText.Text))
        {
            try
            {
                // Clipboard access can throw when another process holds it, hence the catch with a
                // warning.
                System.Windows.Clipboard.SetText(ProfileSteamIdText.Text);
                System.Windows.MessageBox.Show("Steam ID скопирован в буфер обмена!", "Успешно", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Не удалось скопировать Steam ID: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    /// <summary>
    /// Puts _settings into the settings controls without marking them changed, then applies the
    /// theme, scale, volume and CS 1.6 path status.
    /// </summary>
    private void ApplySettings()
    {
        _suppressSettingsDirty = true;
        try
        {
            BackgroundColorTextBox.Text = _settings.BackgroundColor;
            AccentColorTextBox.Text = _settings.AccentColor;
            TextColorTextBox.Text = _settings.TextColor;
            IntroSoundCheckBox.IsChecked = _settings.IntroSoundEnabled;
            ClickVolumeSlider.Value = _settings.ClickSoundVolume;
            WindowScaleSlider.Value = _settings.WindowScale;
            NickTextBox.Text = _settings.Nickname;
            GamePathTextBox.Text = _settings.GamePath;
            LanguageComboBox.SelectedItem = LanguageComboBox.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(item => item.Tag as string == _settings.Language);
        }
        finally
        {
            _suppressSettingsDirty = false;
        }

        ApplyTheme();
        MainBorder.LayoutTransform = new ScaleTransform(_settings.WindowScale, _settings.WindowScale);
        ApplyAudioVolume();
        UpdateCs16PathStatus();
        _settingsDirty = false;
    }

    private void MarkSettingsDirty()
    {
        if (!_suppressSettingsDirty)
            _settingsDirty = true;
    }
}
