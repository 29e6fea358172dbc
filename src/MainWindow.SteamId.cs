using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Windows;
using WpfApplication = System.Windows.Application;
using WpfColorConverter = System.Windows.Media.ColorConverter;

namespace MilaTix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Built once when the type is first used and not recomputed afterwards.
        /// </summary>
        private static readonly string API_BASE_URL = ApiClient.BuildApiUrl("api");

        /// <summary>
        /// One client is shared by every request from this window; any call running past 15 seconds
        /// is cancelled with an exception.
        /// </summary>
        private static readonly HttpClient httpClient = new()
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        private sealed class GameManifestFile
        {
            public string Path { get; set; } = string.Empty;
            public long Size { get; set; }
        }
        private sealed class VerificationCache
        {
            public string TorrentInfoHash { get; set; } = string.Empty;
            public string TorrentUrl { get; set; } = string.Empty;
            public List<VerificationCacheFile> Files { get; set; } = new();
        }

        /// <summary>
        /// Path, size and last-write time together describe a file as it was when recorded in the
        /// cache.
        /// </summary>
        private sealed class VerificationCacheFile
        {
            public string Path { get; set; } = string.Empty;
            public long Size { get; set; }
            /// <summary>
            /// DateTime ticks in UTC, 100 ns each: one second is 10,000,000 ticks.
            /// </summary>
            public long LastWriteUtcTicks { get; set; }
        }

        /// <summary>
        /// Async void, so callers cannot await this, and an exception thrown after the await is
        /// raised on the dispatcher instead of reaching a caller.
        /// </summary>
        private async void RefreshSteamIdStatusAsync(string expectedSteamId)
        {
            string steamId = await Data.SteamAdminAuth.RefreshSteamIdAsync();
            // Controls and Application.Current.Windows belong to the UI thread, so the update is
            // marshalled there; awaiting the operation waits until it has run.
            await Dispatcher.BeginInvoke(new Action(() =>
            {
                // Each named element is checked for null and skipped, so a missing control does
                // not stop the rest of the update.
                if (ProfileSteamIdText != null)
                {
                    ProfileSteamIdText.Text = steamId;
                }

                foreach (Window window in WpfApplication.Current.Windows)
                {
                    if (window is SteamIdWindow steamIdWindow)
                    {
                        steamIdWindow.UpdateSteamId(steamId);
                    }
                }
            }));
        }

        private async void UpdateNicknameAndSteamIdAsync(string newNick)
        {
            string currentSteamId = await Data.SteamAdminAuth.RefreshSteamIdAsync();

            await Dispatcher.BeginInvoke(new Action(() =>
            {
                if (ProfileNickText != null)
                {
                    ProfileNickText.Text = newNick;
                }

                if (NickTextBox != null)
                {
                    NickTextBox.Text = newNick;
                }

                if (ProfileSteamIdText != null)
                {
                    ProfileSteamIdText.Text = currentSteamId;
                }
            }));
        }

        /// <summary>
        /// Colours that do not parse fall back to LauncherSettings' defaults.
        /// </summary>
        private void ApplyTheme()
        {
            var defaults = new LauncherSettings();
            MainBorder.Background = ParseThemeBrush(_settings.BackgroundColor, defaults.BackgroundColor);
            MainBorder.BorderBrush = ParseThemeBrush(_settings.AccentColor, defaults.AccentColor);
            Foreground = ParseThemeBrush(_settings.TextColor, defaults.TextColor);
        }

        private static System.Windows.Media.SolidColorBrush ParseThemeBrush(string value, string fallback)
        {
            try
            {
                return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)WpfColorConverter.ConvertFromString(value));
            }
            catch
            {
                return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)WpfColorConverter.ConvertFromString(fallback));
            }
        }

        /// <summary>
        /// The Steam emulator's user config in the game folder (steam_settings is kept by
        /// RemoveFilesOutsideManifest).
        /// </summary>
        private const string GseSteamIdKey = "account_steamid=";

        private static string GetGseUserConfigPath() =>
            Path.Combine(NormalizeGameFolderPath(SettingsManager.Load().GamePath), "steam_settings", "configs.user.ini");

        /// <summary>
        /// The account_steamid value of the saved game folder's Steam emulator config; empty when
        /// the file or the key is missing.
        /// </summary>
        public static string ReadSteamIdFromGseConfig()
        {
            try
            {
                var configPath = GetGseUserConfigPath();
                if (!File.Exists(configPath)) return string.Empty;
                foreach (var line in File.ReadLines(configPath))
                {
                    var trimmed = line.Trim();
                    if (trimmed.StartsWith(GseSteamIdKey, StringComparison.OrdinalIgnoreCase))
                        return trimmed[GseSteamIdKey.Length..].Trim();
                }
            }
            catch (Exception ex)
            {
                App.Log("[STEAM] Не удалось прочитать Steam ID: " + ex.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// Writes account_steamid into the emulator config, keeping its other lines; a missing file
        /// is created with the [user::general] section.
        /// </summary>
        private static void WriteSteamIdToGseConfig(string steamId)
        {
            var configPath = GetGseUserConfigPath();
            var lines = File.Exists(configPath) ? File.ReadAllLines(configPath).ToList() : new List<string>();
            var keyLine = lines.FindIndex(line => line.Trim().StartsWith(GseSteamIdKey, StringComparison.OrdinalIgnoreCase));
            if (keyLine >= 0)
            {
                lines[keyLine] = GseSteamIdKey + steamId;
            }
            else
            {
                var section = lines.FindIndex(line => line.Trim().Equals("[user::general]", StringComparison.OrdinalIgnoreCase));
                if (section < 0)
                {
                    lines.Add("[user::general]");
                    section = lines.Count - 1;
                }
                lines.Insert(section + 1, GseSteamIdKey + steamId);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(configPath)!);
            File.WriteAllLines(configPath, lines);
        }

        /// <summary>
        /// On, the admin Steam ID replaces the player's own in the emulator config; off, the
        /// player's own is written back.
        /// </summary>
        private void AdminSteamToggle_Click(object sender, RoutedEventArgs e)
        {
            var enable = AdminSteamToggle.IsChecked == true;
            if (enable)
                _normalSteamId = ReadSteamIdFromGseConfig();
            var steamId = enable ? _adminSteamId : _normalSteamId;
            try
            {
                WriteSteamIdToGseConfig(steamId);
            }
            catch (Exception ex)
            {
                AdminSteamToggle.IsChecked = !enable;
                App.ShowTechnicalError("переключение Steam ID администратора", ex);
                return;
            }

            _adminSteamMode = enable;
            if (enable)
                PlayEmbeddedSound(ref _adminSteamOnAudioPath, "DalveZo.Launcher.AdminSteamOn.wav", "admin-steam-on.wav");
            else
                PlayEmbeddedSound(ref _adminSteamOffAudioPath, "DalveZo.Launcher.AdminSteamOff.wav", "admin-steam-off.wav");
            ApplyTransformerTheme(enable);
            SetAdminBackground(enable);
            RefreshSteamIdStatusAsync(steamId);
        }
    }
}
