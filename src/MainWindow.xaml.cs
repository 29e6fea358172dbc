/*
 * Main launcher window: it loads settings, starts a falling-rain background and the news timer,
 * then either closes itself in favour of the login window when no session token exists, or starts
 * the ban-check, heartbeat, Steam ID sync and chat timers together with Discord presence. Once
 * loaded, it applies localization, offers any update, reads the profile to decide whether admin
 * mode is offered, and fetches the game configs. The transformer theme saves every element's
 * original brushes once, repaints the visual tree dark and gold, adds glow and pulsing buttons,
 * and rotates a status line; the admin background replaces the rain with a looping embedded video.
 * Timer ticks pass through per-timer semaphores, so a slow tick is skipped rather than stacked.
 * Closing asks for confirmation, stops every timer, kills the running game and revokes the
 * heartbeat.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Shapes;
using Microsoft.Win32;
using System.Management;
using System.Security.Cryptography;
using MonoTorrent;
using MonoTorrent.Client;

namespace MilaTix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// True only for a non-blank name made entirely of ASCII letters, digits and underscores.
        /// For example, "Nick_1" passes, while "Ник" and "Nick 1" fail, the first on Cyrillic
        /// letters and the second on the space.
        /// </summary>
        private static bool IsEnglishNickname(string nickname) =>
            !string.IsNullOrWhiteSpace(nickname) && nickname.All(character => (character >= 'A' && character <= 'Z') || (character >= 'a' && character <= 'z') || (character >= '0' && character <= '9') || character == '_');

        /// <summary>
        /// The timers are DispatcherTimers, so each tick runs on the UI thread and may touch
        /// controls and window fields directly.
        /// </summary>
        private void StartBackgroundTimers()
        {
            // All three timers are created together, so checking the first one stops a second call
            // from creating duplicate timers and handlers.
            if (_banCheckTimer != null) return;

            _banCheckTimer = new DispatcherTimer();
            _banCheckTimer.Interval = TimeSpan.FromSeconds(30);
            _banCheckTimer.Tick += BanCheckTimer_Tick;
            _banCheckTimer.Start();

            // Every 5 seconds it reports the current Steam ID and whether the game process is
            // still alive.
            _launcherHeartbeatTimer = new DispatcherTimer();
            _launcherHeartbeatTimer.Interval = TimeSpan.FromSeconds(5);
            _launcherHeartbeatTimer.Tick += LauncherHeartbeatTimer_Tick;
            _launcherHeartbeatTimer.Start();

            // Polls for the Steam ID every 5 seconds and updates the status display only when the
            // value changes.
            _steamIdSyncTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _steamIdSyncTimer.Tick += SteamIdSyncTimer_Tick;
            _steamIdSyncTimer.Start();
        }

        /// <summary>
        /// These media paths stay null until the first extraction and are then reused, so each
        /// embedded file is written to disk once per run.
        /// </summary>
        private string _adminSteamOnAudioPath;
        private string _adminSteamOffAudioPath;
        private string _clickSoundPath;
        private string _connectButtonSoundPath;
        private string _adminBackgroundVideoPath;
        private string _serversBackgroundVideoPath;
        private string _connectBackgroundVideoPath;
        /// <summary>
        /// One player serves both the click and the connect sound, so opening a new sound replaces
        /// one that is still playing.
        /// </summary>
        private readonly MediaPlayer _audioPlayer = new MediaPlayer();
        /// <summary>
        /// Original brushes keyed by element, filled once before the first transformer repaint. A
        /// slot that does not apply to the element's type is stored as null.
        /// </summary>
        private readonly Dictionary<DependencyObject, (Brush Background, Brush Foreground, Brush Border)> _themeBrushes = new();
        /// <summary>
        /// One timer per raindrop. A non-empty list means the rain is running.
        /// </summary>
        private readonly List<DispatcherTimer> _rainTimers = new();
        private bool _themeBrushesCaptured;
        private bool _transformerMode;
        private DispatcherTimer _adminStatusTimer;
        /// <summary>
        /// Set only when the profile request returns a success status.
        /// </summary>
        private bool profileLoaded = false;
        private bool _connectInProgress;
        private bool _settingsDirty;
        private bool _suppressSettingsDirty;
        private int _newsSecondsLeft = 5;
        private DispatcherTimer _newsTimer;

        // Диалог проверки игры и обновлений
        private string _lastVerificationError = string.Empty;
        private long _verificationTotalBytes;
        private long _verificationBytesProcessed;
        private DateTime _verificationStartedAt = DateTime.UtcNow;
        private string _verificationGameFolder = string.Empty;
        private bool _verificationPanelExpanded = true;
        private CancellationTokenSource _verificationCts;
        private bool _verificationCanClose;
        private int _verificationDownloadMode;

        /// <summary>
        /// The first config is requested without a server name and the others by server key, all in
        /// MainWindow_Loaded. Until then they are null.
        /// </summary>
        private GameConfig gameConfig;
        private GameConfig chernarusGameConfig;
        private GameConfig newHorizonGameConfig;
        private GameConfig nasdaraGameConfig;
        private GameConfig testServerGameConfig;
        private GameConfig cs16GameConfig;
        private GameConfig selectedGameConfig;
        /// <summary>
        /// True only when the profile marks the user as admin and also supplies a non-blank admin
        /// Steam ID.
        /// </summary>
        private bool _isAdmin;
        private bool _adminSteamMode;
        private DispatcherTimer _chatTimer;
        private bool _chatRefreshInProgress;
        private bool _presenceRefreshInProgress;
        private LauncherSettings _settings;
        private DispatcherTimer _banCheckTimer;
        private DispatcherTimer _launcherHeartbeatTimer;
        private DispatcherTimer _steamIdSyncTimer;
        /// <summary>
        /// Read by the heartbeat to report game_running, and killed by CloseRunningGame on close or
        /// ban.
        /// </summary>
        private Process _runningGameProcess;
        private SteamIdWindow _runningGameWindow;
        /// <summary>
        /// Once true, the Closing handler skips its confirmation prompt. It is set by a "Yes"
        /// answer or by HandleBan.
        /// </summary>
        private bool _allowClose;
        /// <summary>
        /// When true, closing this window does not shut the application down.
        /// </summary>
        private bool _loggingOut;
        private string _clientLaunchTokenFile;
        private string _dayzLaunchTokenFile;
        private string _localDayzLaunchTokenFile;
        private string _tempGameTokenFile;
        private string _currentGameToken;
        private DateTime _gameTokenIssuedAt;
        private bool _tokenRefreshInProgress;
        /// <summary>
        /// The last Steam ID returned by the sync timer. It is sent in every heartbeat and stays
        /// empty until the first sync brings a different value.
        /// </summary>
        private string _currentSteamIdFromGse = "";
        private readonly DiscordPresenceService _discordPresence = new DiscordPresenceService();
        private readonly FirebaseChatService _firebaseChat = new FirebaseChatService();
        private string _normalSteamId = "";
        private string _adminSteamId = "";
        private string _lastVerifiedTorrentUrl = string.Empty;
        /// <summary>
        /// Each timer has its own single-slot gate, so a tick overlaps only ticks of other timers,
        /// never an earlier tick of its own.
        /// </summary>
        private readonly SemaphoreSlim _banCheckGate = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim _launcherHeartbeatGate = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim _steamIdSyncGate = new SemaphoreSlim(1, 1);

        public MainWindow()
        {
            _settings = SettingsManager.Load();
            InitializeComponent();
            LogoImage.Visibility = Visibility.Collapsed;
            // Rain is the default background. SetAdminBackground(true) stops it and
            // SetAdminBackground(false) restarts it.
            StartRainEffect();

            PrepareVipImage(NewsPanel);

            // Prepared again once loaded, because NewsPanel's visual children may not exist yet
            // while the constructor runs.
            NewsPanel.Loaded += (_, _) =>
            {
                PrepareVipImage(NewsPanel);
            };

            _settings = SettingsManager.Load();
            ApplySettings();
            StartNewsTimer();

            Loaded += MainWindow_Loaded;
            ApiClient.OnBanDetected += HandleBan;
            // Without a token the close is deferred to Loaded, and the return skips the timers,
            // presence and Closing handler, which are all set up below.
            if (string.IsNullOrEmpty(UserSession.Token))
            {
                Loaded += (_, _) =>
                {
                    Close();
                    new LoginWindow().Show();
                };
                return;
            }

            StartBackgroundTimers();

            // Started only for a signed-in session. The Closing handler disposes it.
            _discordPresence.Start();

            // Every 3 seconds the chat is refreshed first and the online count second.
            _chatTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _chatTimer.Tick += ChatTimer_Tick;
            _chatTimer.Start();

            // Only this first call passes true, so the asterisk sound plays once at start-up and
            // not on each chat tick.
            RefreshPresenceAsync(playOnlineReminderSound: true);

            Closing += (s, e) =>
            {
                if (!_allowClose)
                {
                    var result = MessageBox.Show(
                        "Вы действительно хотите закрыть лаунчер?\n"
                        + "Игра будет закрыта, а соединение с сервером завершится.",
                        "Закрытие лаунчера",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    if (result != MessageBoxResult.Yes)
                    {
                        // Cancelling keeps the window open, with the news and chat timers and the
                        // chat presence still running.
                        e.Cancel = true;
                        return;
                    }

                    // Recorded so that any Close call later in this session does not ask again.
                    _allowClose = true;
                }

                _newsTimer?.Stop();
                _chatTimer?.Stop();
                // The task is discarded, so closing continues without waiting on the chat service.
                _ = _firebaseChat.RemovePresenceAsync();
                _banCheckTimer?.Stop();
                _launcherHeartbeatTimer?.Stop();
                _steamIdSyncTimer?.Stop();
                // The game is killed because the heartbeat that reported it has just been stopped.
                CloseRunningGame();

                _discordPresence.Dispose();
                _ = RevokeLauncherHeartbeatAsync();
                // A log-out returns to the sign-in window instead of ending the launcher.
                if (!_loggingOut)
                    Application.Current.Shutdown();
            };
        }

        /// <summary>
        /// Walks the tree recursively. A Border whose background is an ImageBrush is set to fill at
        /// 170 pixels high and its children are still visited. The first Image reached on a branch
        /// is set to 170 pixels and ends the descent on that branch.
        /// </summary>
        private static void PrepareVipImage(DependencyObject parent)
        {
            if (parent is Border card && card.Background is ImageBrush brush)
            {
                brush.Stretch = Stretch.UniformToFill;
                card.ClipToBounds = false;
                card.Height = 170;
            }

            if (parent is Image image)
            {
                image.Stretch = Stretch.UniformToFill;
                image.Height = 170;
                image.MinHeight = 170;
                image.MaxHeight = double.PositiveInfinity;
                image.ClipToBounds = false;
                return;
            }

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
                PrepareVipImage(VisualTreeHelper.GetChild(parent, i));
        }

        /// <summary>
        /// The first call captures the original brushes before any repaint. Enabling repaints the
        /// whole visual tree, while disabling writes the captured brushes back. Elements added
        /// after the capture are not in the map, so disabling leaves them with the colours they
        /// have.
        /// </summary>
        private void ApplyTransformerTheme(bool enabled)
        {
            _transformerMode = enabled;

            if (TestServerCard != null)
            {
                // The test server card is shown only when transformer mode and admin Steam mode
                // are both on.
                TestServerCard.Visibility = enabled && _adminSteamMode ? Visibility.Visible : Visibility.Collapsed;
            }
            if (!_themeBrushesCaptured)
            {
                CaptureThemeBrushes(this);
                _themeBrushesCaptured = true;
            }

            if (!enabled)
            {
                // Control is tested first because Border and TextBlock are not Controls. Each type
                // restores only the slots it owns, so the null placeholders stored for other types
                // are never assigned.
                foreach (var saved in _themeBrushes)
                {
                    if (saved.Key is Control control)
                    {
                        control.Background = saved.Value.Background;
                        control.Foreground = saved.Value.Foreground;
                        control.BorderBrush = saved.Value.Border;
                    }
                    else if (saved.Key is Border border)
                    {
                        border.Background = saved.Value.Background;
                        border.BorderBrush = saved.Value.Border;
                    }
                    else if (saved.Key is TextBlock textBlock)
                    {
                        textBlock.Foreground = saved.Value.Foreground;
                    }
                }
                // ApplyTheme runs after the restore, so anything it sets takes precedence over the
                // captured values.
                ApplyTheme();
                ProfileAvatarText.Text = "👤";
                AdminModeStatusText.Visibility = Visibility.Collapsed;
                StopAdminStatusRotation();
                MainBorder.Effect = null;
                SettingsPanel.Effect = null;
                ProfilePanel.Effect = null;
                ServerPanel.Effect = null;
                AnimateTransformerControls(false);
                return;
            }

            // Transformer palette: a near-black window, darker panels, blue-grey inputs, gold
            // borders and off-white text.
            var bg = new SolidColorBrush(Color.FromRgb(0x0B, 0x11, 0x17));
            var panel = new SolidColorBrush(Color.FromRgb(0x15, 0x1D, 0x25));
            var button = new SolidColorBrush(Color.FromRgb(0x1E, 0x30, 0x3D));
            var gold = new SolidColorBrush(Color.FromRgb(0xFF, 0xBE, 0x00));
            var text = new SolidColorBrush(Color.FromRgb(0xEB, 0xF0, 0xF4));

            // Each branch ends in continue, so an element gets one treatment. MainBorder gets the
            // window background, and every other Border gets the panel colour.
            foreach (var visual in EnumerateVisualTree(this))
            {
                if (visual is Border border)
                {
                    border.Background = ReferenceEquals(border, MainBorder) ? bg : panel;
                    border.BorderBrush = gold;
                    continue;
                }
                if (visual is Control control)
                {
                    control.Foreground = text;
                    control.BorderBrush = gold;
                    if (control is Button or CheckBox or ComboBox or TextBox or Slider)
                        control.Background = button;
                    continue;
                }
                if (visual is TextBlock tb)
                    tb.Foreground = text;
            }

            MainBorder.Background = bg;
            MainBorder.BorderBrush = gold;

            ProfileAvatarText.Text = "👤";
            AdminModeStatusText.Visibility = Visibility.Visible;
            StartAdminStatusRotation();

            // Each panel gets its own clone of the glow, so the four effects are separate objects.
            var glowEffect = new DropShadowEffect
            {
                Color = Color.FromRgb(0xFF, 0xB8, 0x00),
                BlurRadius = 24,
                ShadowDepth = 0,
                Opacity = 0.9
            };
            MainBorder.Effect = glowEffect;
            SettingsPanel.Effect = glowEffect.Clone();
            ProfilePanel.Effect = glowEffect.Clone();
            ServerPanel.Effect = glowEffect.Clone();

            AnimateTransformerControls(true);
        }

        /// <summary>
        /// Shown in AdminModeStatusText while transformer mode is on. A random entry is picked
        /// every 7 seconds.
        /// </summary>
        private static readonly string[] AdminStatusMessages =
        {
            "Подождите...",
            "Готовимся к захвату...",
            "Подключение к DalveZo...",
            "Синхронизация протоколов...",
            "Настройка Steam GSE...",
            "Эмуляция Steam...",
            "Оптимизация GSE...",
            "Запуск нейросети...",
            "Запуск графического ускорителя...",
            "Осуществление взлома...",
            "Обход защиты...",
            "Сканирования памяти...",
            "Загрузка профиля Admin-root...",
            "Подключение к Campus-server...",
            "Ожидание подключения к спутнику...",
            "Проверка доступов в JobShop...",
            "Получение доступа к камерам...",
            "Авторизация в системе Sandbox Mod...",
            "Установка соединения с Console...",
            "Инициализация подсистем DayZ...",
            "Подключение к R2al...",
            "Запуск mibewebsocket...",
            "NitrolauncherApi обработка запроса...",
            "Загрузка модулей генератора цифровых угроз...",
            "Проверка памяти...",
            "Флешинг...",
            "Пересборка регистраций Steam...",
            "Регистрируем Steam-id...",
            "Пингуем игровые сервера...",
            "Перепрошиваем ПЗУ...",
            "Разгадываем задачи Cyber Награ...",
            "И тд и тд..."
        };

        /// <summary>
        /// A message is picked immediately so the text is not stale for the first 7 seconds. The
        /// handler is removed before it is added, so repeated starts never attach it twice.
        /// </summary>
        private void StartAdminStatusRotation()
        {
            AdminModeStatusText.Text = AdminStatusMessages[Random.Shared.Next(AdminStatusMessages.Length)];
            _adminStatusTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
            _adminStatusTimer.Tick -= AdminStatusTimer_Tick;
            _adminStatusTimer.Tick += AdminStatusTimer_Tick;
            _adminStatusTimer.Start();
        }

        private void StopAdminStatusRotation()
        {
            _adminStatusTimer?.Stop();
        }

        private void AdminStatusTimer_Tick(object sender, EventArgs e)
        {
            // Skipped after transformer mode is switched off, in case a tick arrives before the
            // timer stops.
            if (_transformerMode)
                AdminModeStatusText.Text = AdminStatusMessages[Random.Shared.Next(AdminStatusMessages.Length)];
        }

        /// <summary>
        /// Every Button found gets a fresh ScaleTransform that pulses from 1 to 1.035 over 900 ms
        /// and back, forever, after a 120 ms delay. Disabling drops the transform, which ends its
        /// scale animations with it.
        /// </summary>
        private void AnimateTransformerControls(bool enabled)
        {
            foreach (var visual in EnumerateVisualTree(this))
            {
                if (visual is not Button button) continue;
                if (!enabled)
                {
                    button.BeginAnimation(UIElement.OpacityProperty, null);
                    button.RenderTransform = null;
                    continue;
                }

                button.RenderTransformOrigin = new Point(0.5, 0.5);
                var scale = new ScaleTransform(1, 1);
                button.RenderTransform = scale;
                var animation = new DoubleAnimation(1, 1.035, TimeSpan.FromMilliseconds(900))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    BeginTime = TimeSpan.FromMilliseconds(120)
                };
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, animation.Clone());
            }
        }

        /// <summary>
        /// The rain and the admin video never run together: enabling stops the rain and fades the
        /// video in over 650 ms, and disabling stops the video and restarts the rain. Both paths
        /// play the transition.
        /// </summary>
        private void SetAdminBackground(bool enabled)
        {
            if (!enabled)
            {
                AdminBackgroundVideo.Stop();
                AdminBackgroundVideo.Visibility = Visibility.Collapsed;
                LogoImage.Visibility = Visibility.Collapsed;
                DefaultBackgroundImage.Visibility = Visibility.Visible;
                StartRainEffect();
                PlayTransformerTransition(false);
                return;
            }
            _adminBackgroundVideoPath ??= ExtractEmbeddedMedia(
                    "DalveZo.Launcher.AdminStatus.mp4",
                    "admin-status.mp4");

                AdminBackgroundVideo.Source = new Uri(
                    _adminBackgroundVideoPath,
                    UriKind.Absolute);
                LogoImage.Visibility = Visibility.Collapsed;
                DefaultBackgroundImage.Visibility = Visibility.Collapsed;
                StopRainEffect();

                AdminBackgroundVideo.Opacity = 0;
                AdminBackgroundVideo.Visibility = Visibility.Visible;
                AdminBackgroundVideo.Play();
                AdminBackgroundVideo.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(650)));
                PlayTransformerTransition(true);
            }

        /// <summary>
        /// Creates 90 drops, each moved by its own timer every 10–17 ms by 10–18 pixels down, plus
        /// 12% of that sideways. The count guard stops a second call from adding another set while
        /// one is running.
        /// </summary>
        private void StartRainEffect()
        {
            if (_rainTimers.Count > 0) return;

            RainOverlay.Children.Clear();
            RainOverlay.Visibility = Visibility.Visible;

            var random = new Random();

            for (var i = 0; i < 90; i++)
            {
                var drop = new Ellipse
                {
                    Width = random.Next(2, 6),
                    Height = random.Next(14, 38),
                    Fill = new SolidColorBrush(Color.FromArgb(
                        (byte)random.Next(90, 190),
                        0x50,
                        0xDC,
                        0xFF)),
                    Opacity = random.NextDouble() * 0.45 + 0.45,
                    Effect = new DropShadowEffect
                    {
                        Color = Color.FromRgb(0x00, 0xD2, 0xFF),
                        BlurRadius = 9,
                        ShadowDepth = 0,
                        Opacity = 0.9
                    },
                    RenderTransform = new TranslateTransform()
                };

                // Drops start at a random left position of 0–882 and a top position of -548 to 0,
                // so most begin above the visible area.
                Canvas.SetLeft(drop, random.NextDouble() * 882);
                Canvas.SetTop(drop, random.NextDouble() * 548 - 548);

                RainOverlay.Children.Add(drop);

                var timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(random.Next(10, 18))
                };

                var speed = random.NextDouble() * 8 + 10;

                timer.Tick += (_, _) =>
                {
                    if (drop.RenderTransform is TranslateTransform transform)
                    {
                        transform.Y += speed;
                        transform.X += speed * 0.12;

                        // Resets when the drop's total offset passes 570. For example, a drop with
                        // top -300 resets once Y exceeds 870, and Y = -560 then places it at -860,
                        // above the view.
                        if (Canvas.GetTop(drop) + transform.Y > 570)
                        {
                            transform.Y = -560;
                            transform.X = 0;
                        }
                    }
                };

                timer.Start();
                _rainTimers.Add(timer);
            }
        }

        /// <summary>
        /// Clearing the list is what lets StartRainEffect run again later.
        /// </summary>
        private void StopRainEffect()
        {
            foreach (var timer in _rainTimers)
                timer.Stop();

            _rainTimers.Clear();
            RainOverlay.Children.Clear();
            RainOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Reuses MainBorder's ScaleTransform when there is one. Enabling grows the border from
        /// 0.94 to 1, and disabling shrinks it from 1.04 to 1, over 520 ms with ease-out.
        /// </summary>
        private void PlayTransformerTransition(bool enabled)
        {
            var scale = MainBorder.RenderTransform as ScaleTransform;
            if (scale == null)
            {
                scale = new ScaleTransform(1, 1);
                MainBorder.RenderTransform = scale;
            }
            var animation = new DoubleAnimation(enabled ? 0.94 : 1.04, 1, TimeSpan.FromMilliseconds(520))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, animation.Clone());
            // The border colour flashes only when it is a SolidColorBrush. Enabling goes gold to
            // white and back, and disabling goes white to teal and back, 260 ms each way; with
            // AutoReverse the colour ends on its From value.
            if (MainBorder.BorderBrush is SolidColorBrush borderBrush)
            {
                var colorAnimation = new ColorAnimation
                {
                    From = enabled ? Color.FromRgb(0xFF, 0xBE, 0x00) : Color.FromRgb(0xFF, 0xFF, 0xFF),
                    To = enabled ? Color.FromRgb(0xFF, 0xFF, 0xFF) : Color.FromRgb(0x00, 0xA8, 0x8F),
                    Duration = TimeSpan.FromMilliseconds(260),
                    AutoReverse = true
                };
                borderBrush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);
            }
        }

        /// <summary>
        /// Rewinds and replays the video so the admin background loops.
        /// </summary>
        private void AdminBackgroundVideo_MediaEnded(object sender, RoutedEventArgs e)
        {
            AdminBackgroundVideo.Position = TimeSpan.Zero;
            AdminBackgroundVideo.Play();
        }

        /// <summary>
        /// Extracts the video once, then shows it and plays it in a loop through
        /// ServersBackgroundVideo_MediaEnded. Unlike the admin video it has no fade-in.
        /// </summary>
        private void SetServersBackground(bool enabled)
        {
            if (!enabled)
            {
                ServersBackgroundVideo.Stop();
                ServersBackgroundVideo.Visibility = Visibility.Collapsed;
                return;
            }

            _serversBackgroundVideoPath ??= ExtractEmbeddedMedia(
                    "DalveZo.Launcher.ServersOpen.mp4",
                    "servers-open.mp4");

            ServersBackgroundVideo.Source = new Uri(
                _serversBackgroundVideoPath,
                UriKind.Absolute);

            ServersBackgroundVideo.Visibility = Visibility.Visible;
            ServersBackgroundVideo.Play();
        }

        /// <summary>
        /// Rewinds and replays the video so the servers background loops.
        /// </summary>
        private void ServersBackgroundVideo_MediaEnded(object sender, RoutedEventArgs e)
        {
            ServersBackgroundVideo.Position = TimeSpan.Zero;
            ServersBackgroundVideo.Play();
        }

        /// <summary>
        /// Rewinds and replays the video so the connect background loops.
        /// </summary>
        private void ConnectBackgroundVideo_MediaEnded(object sender, RoutedEventArgs e)
        {
            ConnectBackgroundVideo.Position = TimeSpan.Zero;
            ConnectBackgroundVideo.Play();
        }

        /// <summary>
        /// The token is stored before the nickname update is started. That update is not awaited,
        /// so this method returns before it finishes.
        /// </summary>
        public void SetUserData(string nickname, string token)
        {
            UserSession.Token = token;
            UpdateNicknameAndSteamIdAsync(nickname);
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Without a token the constructor has already arranged for this window to close.
            if (string.IsNullOrEmpty(UserSession.Token)) return;

            // Applied here because the visual tree exists only once the window is loaded.
            Localization.Apply(this, _settings.Language);

            // ShowDialog blocks the rest of the load, including the profile request, until the
            // update window closes.
            var update = await UpdateManager.CheckForUpdateAsync();
            if (update != null)
                new UpdateWindow(update) { Owner = this }.ShowDialog();

            try
            {
                using var response = await ApiClient.GetAsync("/api/user/profile");
                if (response.IsSuccessStatusCode)
                {
                    using var profile = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                    var root = profile.RootElement;
                    // Any admin_steam_id value that is not a JSON string is treated as empty.
                    _adminSteamId = root.TryGetProperty("admin_steam_id", out var adminSteamId) && adminSteamId.ValueKind == JsonValueKind.String
                        ? adminSteamId.GetString() ?? string.Empty
                        : string.Empty;
                    // Admin mode needs a Steam ID to switch to, so is_admin alone is not enough.
                    _isAdmin = root.TryGetProperty("is_admin", out var isAdmin) && isAdmin.ValueKind == JsonValueKind.True
                               && !string.IsNullOrWhiteSpace(_adminSteamId);
                    profileLoaded = true;
                }
            }
            catch (Exception ex)
            {
                App.Log("Не удалось загрузить профиль: " + ex.Message);
            }
            // If the profile request fails or returns an error status, _isAdmin stays false and
            // the toggle stays hidden.
            AdminSteamToggle.Visibility = _isAdmin ? Visibility.Visible : Visibility.Collapsed;

            // The six configs are fetched one after another, and the chat is refreshed only after
            // the last one.
            gameConfig = await ApiClient.GetGameConfigAsync();
            chernarusGameConfig = await ApiClient.GetGameConfigAsync("chernarus");
            newHorizonGameConfig = await ApiClient.GetGameConfigAsync("newhorizon");
            nasdaraGameConfig = await ApiClient.GetGameConfigAsync("nasdara");
            testServerGameConfig = await ApiClient.GetGameConfigAsync("test");
            cs16GameConfig = await ApiClient.GetGameConfigAsync("cs16");

            await RefreshChatAsync();
        }

        /// <summary>
        /// The hidden LoginWindow shows the ban dialog and shuts the launcher down; this window only
        /// makes sure that shutdown asks nothing and leaves no game or timer behind.
        /// </summary>
        private void HandleBan(string reason)
        {
            // Invoke, rather than BeginInvoke, holds the raising thread until the timers have
            // stopped and the game has been killed on the UI thread.
            Dispatcher.Invoke(() =>
            {
                App.Log("Обнаружена блокировка аккаунта, лаунчер закрывается.");
                _allowClose = true;
                _banCheckTimer?.Stop();
                _launcherHeartbeatTimer?.Stop();
                _steamIdSyncTimer?.Stop();
                _chatTimer?.Stop();
                SteamIdWindow.IsBanClosing = true;
                CloseRunningGame();
            });
        }

        /// <summary>
        /// Runs one timer tick, skipped while the previous tick of the same timer still runs; a
        /// failure is logged.
        /// </summary>
        private static async Task RunTickAsync(SemaphoreSlim gate, string failureMessage, Func<Task> tick)
        {
            // A zero timeout returns false at once when the gate is held. For example, with a
            // 5-second heartbeat whose request takes 7 seconds, the tick at 10 s is skipped and
            // the one at 15 s runs. Returning before try means Release runs only after a
            // successful wait.
            if (!await gate.WaitAsync(0)) return;
            try
            {
                await tick();
            }
            catch (Exception ex)
            {
                App.Log(failureMessage + ex.Message);
            }
            finally
            {
                gate.Release();
            }
        }

        private async void BanCheckTimer_Tick(object? sender, EventArgs e) =>
            await RunTickAsync(_banCheckGate, "[BAN] Ошибка проверки блокировки: ", async () =>
            {
                // A 403 here raises ApiClient.OnBanDetected, which HandleBan answers.
                using var response = await ApiClient.GetAsync("/api/user/profile");
            });

        private async void LauncherHeartbeatTimer_Tick(object? sender, EventArgs e) =>
            await RunTickAsync(_launcherHeartbeatGate, "[HEARTBEAT] Ошибка отправки heartbeat: ", async () =>
            {
                // Produces a body such as {"steam_id":"","game_running":false}. game_running is
                // true only while a process is held and has not exited.
                var body = JsonSerializer.Serialize(new
                {
                    steam_id = _currentSteamIdFromGse,
                    game_running = _runningGameProcess is { HasExited: false }
                });
                using var response = await PostLauncherRequestAsync("/launcher/heartbeat", body);
                // A non-success status is logged and does not throw, so it never reaches the
                // failure message in RunTickAsync.
                if (!response.IsSuccessStatusCode)
                    App.Log($"[HEARTBEAT] Сервер вернул HTTP {(int)response.StatusCode}");
            });

        private async void SteamIdSyncTimer_Tick(object? sender, EventArgs e) =>
            await RunTickAsync(_steamIdSyncGate, "[STEAM] Ошибка синхронизации Steam ID: ", async () =>
            {
                var steamId = await Data.SteamAdminAuth.RefreshSteamIdAsync();
                // The status display is refreshed only on a change. That refresh is not awaited,
                // so the gate is released before it finishes.
                if (steamId != _currentSteamIdFromGse)
                {
                    _currentSteamIdFromGse = steamId;
                    RefreshSteamIdStatusAsync(steamId);
                }
            });

        private async void ChatTimer_Tick(object? sender, EventArgs e)
        {
            // The chat refresh is awaited before the presence update starts. The presence update
            // guards itself with its own in-progress flag.
            await RefreshChatAsync();
            RefreshPresenceAsync(false);
        }

        /// <summary>
        /// Failures are only logged, so closing the launcher never waits on or fails because of
        /// the server.
        /// </summary>
        private async Task RevokeLauncherHeartbeatAsync()
        {
            try
            {
                using var response = await PostLauncherRequestAsync("/launcher/heartbeat/revoke", "{}");
                App.Log($"[HEARTBEAT] Отзыв heartbeat: HTTP {(int)response.StatusCode}");
            }
            catch (Exception ex)
            {
                App.Log("[HEARTBEAT] Ошибка отзыва heartbeat: " + ex.Message);
            }
        }

        /// <summary>
        /// POSTs JSON under API_BASE_URL with the session's Bearer token, and the game token once
        /// one has been issued.
        /// </summary>
        private async Task<HttpResponseMessage> PostLauncherRequestAsync(string path, string jsonBody)
        {
            // Disposing the request leaves the returned response alone, so each caller disposes
            // that response itself.
            using var request = new HttpRequestMessage(HttpMethod.Post, API_BASE_URL + path)
            {
                Content = new StringContent(jsonBody, System.Text.Encoding.UTF8, "application/json")
            };
            if (!string.IsNullOrEmpty(UserSession.Token))
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", UserSession.Token);
            // The game token header is added only once a game token has been issued.
            if (!string.IsNullOrEmpty(_currentGameToken))
                request.Headers.Add("X-Game-Token", _currentGameToken);
            return await httpClient.SendAsync(request);
        }

        private async void RefreshPresenceAsync(bool playOnlineReminderSound)
        {
            // A plain flag is enough because every caller runs on the dispatcher thread. An
            // overlapping refresh is skipped, not queued.
            if (_presenceRefreshInProgress) return;
            _presenceRefreshInProgress = true;
            try
            {
                await _firebaseChat.UpdatePresenceAsync();
                var onlineCount = await _firebaseChat.GetOnlineCountAsync();
                // Displays text such as "Онлайн: 12". The sound plays only when the count was read
                // successfully.
                OnlineCountText.Text = $"Онлайн: {onlineCount}";
                if (playOnlineReminderSound)
                    SystemSounds.Asterisk.Play();
            }
            catch (Exception ex)
            {
                App.Log("[CHAT] Ошибка обновления онлайна: " + ex.Message);
            }
            finally
            {
                _presenceRefreshInProgress = false;
            }
        }

        private void CloseRunningGame()
        {
            try
            {
                // The game is killed only while a process is held and still running, then waited
                // on for at most 3 seconds. Any exception thrown is logged.
                if (_runningGameProcess is { HasExited: false })
                {
                    _runningGameProcess.Kill();
                    _runningGameProcess.WaitForExit(3000);
                }
            }
            catch (Exception ex)
            {
                App.Log("Не удалось закрыть игру: " + ex.Message);
            }
            // Cleared on every path, so later heartbeats report game_running as false.
            _runningGameProcess = null!;
        }

        /// <summary>
        /// The map's indexer overwrites an existing entry, so capturing the same element twice
        /// keeps the later brushes.
        /// </summary>
        private void CaptureThemeBrushes(DependencyObject root)
        {
            foreach (var element in EnumerateVisualTree(root))
            {
                if (element is Control control)
                    _themeBrushes[element] = (control.Background, control.Foreground, control.BorderBrush);
                else if (element is Border border)
                    _themeBrushes[element] = (border.Background, null!, border.BorderBrush);
                else if (element is TextBlock textBlock)
                    _themeBrushes[element] = (null!, textBlock.Foreground, null!);
            }
        }

        /// <summary>
        /// Depth-first pre-order: root, then the first child with all of its descendants, then the
        /// next child. The walk is lazy, so it reads the tree as it is at the moment each element
        /// is reached.
        /// </summary>
        private static IEnumerable<DependencyObject> EnumerateVisualTree(DependencyObject root)
        {
            yield return root;
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                foreach (var child in EnumerateVisualTree(VisualTreeHelper.GetChild(root, i)))
                    yield return child;
            }
        }

        /// <summary>
        /// Writes a media resource embedded in the launcher to the temp folder, where MediaPlayer
        /// and MediaElement can open it by path.
        /// </summary>
        private static string ExtractEmbeddedMedia(string resourceName, string fileName)
        {
            // A missing resource throws FileNotFoundException carrying the resource name.
            using var resource = typeof(MainWindow).Assembly.GetManifestResourceStream(resourceName)
                                 ?? throw new System.IO.FileNotFoundException("Ресурс лаунчера не найден.", resourceName);
            var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DalveZo Launcher");
            System.IO.Directory.CreateDirectory(folder);
            var path = System.IO.Path.Combine(folder, fileName);
            // File.Create overwrites any existing file at this path. Callers cache the returned
            // path, so extraction normally happens once per file per run.
            using (var file = System.IO.File.Create(path))
                resource.CopyTo(file);
            return path;
        }

        private void PlayClickSound() =>
            PlayEmbeddedSound(ref _clickSoundPath, "DalveZo.Launcher.Click.wav", "click.wav");

        private void PlayConnectButtonSound() =>
            PlayEmbeddedSound(ref _connectButtonSoundPath, "DalveZo.Launcher.Connect.wav", "connect.wav");

        /// <summary>
        /// The sound is extracted on first use only; a sound that fails is logged and never stops
        /// the action that played it.
        /// </summary>
        private void PlayEmbeddedSound(ref string soundPath, string resourceName, string fileName)
        {
            try
            {
                // Because the path is passed by ref, it updates the caller's cache field. If
                // extraction throws, that field stays null and the next play tries again.
                soundPath ??= ExtractEmbeddedMedia(resourceName, fileName);
                _audioPlayer.Open(new Uri(soundPath, UriKind.Absolute));
                _audioPlayer.Play();
            }
            catch (Exception ex)
            {
                App.Log($"Не удалось воспроизвести звук {fileName}: {ex.Message}");
            }
        }

        /// <summary>
        /// The setting is applied to the single shared player, so it sets the volume of both the
        /// click sound and the connect sound.
        /// </summary>
        private void ApplyAudioVolume()
        {
            _audioPlayer.Volume = _settings.ClickSoundVolume;
        }
    }
}
