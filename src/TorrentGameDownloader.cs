/*
 * Downloads and seeds game files over BitTorrent with MonoTorrent, first fetching the .torrent
 * metainfo over HTTP into a temp file. EnsureGameDownloadedAsync runs a short-lived engine. It
 * hash-checks whatever already sits in the game folder, starts the manager, adds a fixed tracker
 * and a fallback peer, then polls progress every half second. Each poll reports status, speed and
 * ETA through the callback until completion, error or cancellation, and a finally block tears the
 * engine and its cache down. StartSeedingAsync instead keeps one long-lived engine and manager in
 * static fields guarded by _seedingLock, which StopSeedingAsync detaches and shuts down.
 */
using MonoTorrent;
using MonoTorrent.Client;
namespace MilaTix
{
    /// <summary>
    /// Класс для загрузки игровых файлов через торрент (MonoTorrent).
    /// Отслеживает скачивание чанков и обновляет лаунчер в реальном времени.
    /// </summary>
    public static class TorrentGameDownloader
    {
        /// <summary>
        /// First port tried for listening, and also the port the fallback peer at VdsPeerAddress is
        /// dialed on during a download.
        /// </summary>
        private const int PreferredPeerPort = 21242;
        /// <summary>
        /// Read once when the type initializes, with a built-in fallback when the environment
        /// variable is absent; used both as the tracker host and as a direct peer.
        /// </summary>
        private static readonly string VdsPeerAddress = Environment.GetEnvironmentVariable("DALVEZO_VDS_ADDRESS") ?? "203.0.113.10";
        /// <summary>
        /// Announce URL on fixed port 6969 of the same host, added to every download's manager in
        /// addition to the torrent's own trackers.
        /// </summary>
        private static readonly string VdsHttpTrackerUrl = $"http://{VdsPeerAddress}:6969/announce";

        // Seeding engine state
        private static ClientEngine _seedingEngine;
        /// <summary>
        /// _seedingEngine and _seedingManager are assigned together under the lock, so both being
        /// non-null means a seeding session exists; StopSeedingAsync clears all three fields at
        /// once.
        /// </summary>
        private static TorrentManager _seedingManager;
        /// <summary>
        /// Linked to the caller's token when a session is stored; cancelled and disposed by
        /// StopSeedingAsync.
        /// </summary>
        private static CancellationTokenSource _seedingCts;
        /// <summary>
        /// Guards only reads and writes of the three seeding fields; no await happens inside it, so
        /// engine start and stop run outside the lock.
        /// </summary>
        private static readonly object _seedingLock = new object();

        /// <summary>
        /// Probes ports preferredPort through preferredPort+99 by briefly starting a loopback
        /// TcpListener; the first that binds is returned and released at once by the using.
        /// Example: 21242 busy, 21243 free gives 21243, and callers then use 21244 for DHT.
        /// </summary>
        private static int GetAvailablePort(int preferredPort)
        {
            for (int port = preferredPort; port < preferredPort + 100; port++)
            {
                try
                {
                    using var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port);
                    listener.Start();
                    return port;
                }
                catch
                {
                    // Port busy, try next
                }
            }

            // All 100 probes failed, so the preferred port is returned unchanged.
            return preferredPort;
        }

        /// <summary>
        /// Whether a background seeding session is currently active.
        /// </summary>
        public static bool IsSeedingActive
        {
            get
            {
                lock (_seedingLock)
                {
                    // Checks both fields because they are only ever set and cleared together.
                    return _seedingManager != null && _seedingEngine != null;
                }
            }
        }

        /// <summary>
        /// Starts a background seeding session for the game folder.
        /// Returns true if seeding was started successfully.
        /// </summary>
        public static async Task<bool> StartSeedingAsync(
            string gameFolder,
            string torrentUrl,
            Action<string, int>? onProgress = null,
            CancellationToken cancellationToken = default)
        {
            // A blank folder or URL fails fast without any network or disk work.
            if (string.IsNullOrWhiteSpace(gameFolder) || string.IsNullOrWhiteSpace(torrentUrl))
            {
                return false;
            }

            // A second call while a session exists returns true without fetching the torrent
            // again; the lock is released before the awaits below, since C# forbids await inside
            // lock.
            lock (_seedingLock)
            {
                // If seeding already active, reuse it
                if (_seedingManager != null && _seedingEngine != null)
                {
                    return true;
                }
            }

            // Declared outside the try so the catch can stop and dispose an engine that was
            // created before a later step threw.
            ClientEngine? engine = null;
            try
            {
                // A GUID in the name keeps concurrent calls from overwriting each other's temp
                // file.
                string tempTorrentPath = Path.Combine(Path.GetTempPath(), $"dalvezo_seed_{Guid.NewGuid():N}.torrent");

                using var httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(30);
                using (var response = await httpClient.GetAsync(torrentUrl, cancellationToken))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        App.Log($"Seed torrent download failed: HTTP {(int)response.StatusCode} from {torrentUrl}");
                        return false;
                    }

                    var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
                    await File.WriteAllBytesAsync(tempTorrentPath, bytes, cancellationToken);
                }

                // A per-session cache folder under the temp path, deleted by StopSeedingAsync or
                // by the failure cleanup below.
                string cacheDirectory = Path.Combine(Path.GetTempPath(), "dalvezo_seed_cache", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(cacheDirectory);

                // The DHT endpoint takes the next port after the chosen listen port.
                int listenPort = GetAvailablePort(PreferredPeerPort);
                int dhtPort = listenPort + 1;

                App.Log($"[SEED] Инициализация engine. CacheDir={cacheDirectory}, ListenPort={listenPort}, DhtPort={dhtPort}");

                var engineSettings = new EngineSettingsBuilder
                {
                    CacheDirectory = cacheDirectory,
                    ListenEndPoints = new Dictionary<string, System.Net.IPEndPoint>
                    {
                        { "ipv4", new System.Net.IPEndPoint(System.Net.IPAddress.Any, listenPort) }
                    },
                    DhtEndPoint = new System.Net.IPEndPoint(System.Net.IPAddress.Any, dhtPort),
                    MaximumConnections = 150,
                    MaximumDownloadRate = 0,
                    MaximumUploadRate = 0,
                    AutoSaveLoadFastResume = true,
                    AutoSaveLoadDhtCache = true,
                    AutoSaveLoadMagnetLinkMetadata = true,
                    AllowLocalPeerDiscovery = true,
                    AllowPortForwarding = true
                }.ToSettings();

                // Logs the constructor failure and rethrows to the outer catch, which reports the
                // error and returns false.
                try
                {
                    engine = new ClientEngine(engineSettings);
                    App.Log("[SEED] ClientEngine инициализирован успешно");
                }
                catch (Exception engEx)
                {
                    App.Log($"[SEED] Ошибка инициализации ClientEngine: {engEx.Message}");
                    App.Log($"[SEED] InnerException: {engEx.InnerException?.Message}");
                    throw;
                }

                // Add as seeding manager
                var torrent = Torrent.Load(tempTorrentPath);
                // The metainfo is already parsed into memory, so the temp file can be removed
                // right away.
                File.Delete(tempTorrentPath);
                // CreateContainingDirectory false maps the torrent's files straight into
                // gameFolder instead of a subfolder named after the torrent.
                var managerSettings = new TorrentSettingsBuilder
                {
                    AllowDht = true,
                    AllowPeerExchange = true,
                    CreateContainingDirectory = false,
                    MaximumConnections = 150,
                    MaximumDownloadRate = 0,
                    MaximumUploadRate = 0,
                    UploadSlots = 8
                }.ToSettings();

                // The manager serves the files already present in gameFolder and is started
                // immediately.
                var manager = await engine.AddAsync(torrent, gameFolder, managerSettings);
                await manager.StartAsync();

                lock (_seedingLock)
                {
                    // Re-checks after the awaits, because another call may have stored a session
                    // meanwhile; existing fields are never overwritten, and true is returned
                    // either way.
                    if (_seedingManager == null && _seedingEngine == null)
                    {
                        _seedingEngine = engine;
                        _seedingManager = manager;
                        _seedingCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    }
                }

                // Reports 100 as the finished state for the seeding callback.
                onProgress?.Invoke("Seed mode: торрент активен", 100);
                App.Log($"[SEED] Режим сидирования запущен успешно для: {torrentUrl}");
                return true;
            }
            catch (Exception ex)
            {
                App.Log($"[SEED] Ошибка запуска seed mode: {ex.Message}\n{ex.StackTrace}");
                // Best-effort teardown of a partly started engine and its cache; errors here are
                // swallowed so the method still returns false.
                try
                {
                    if (engine != null)
                    {
                        await engine.StopAllAsync();
                        engine.Dispose();
                        Directory.Delete(engine.Settings.CacheDirectory, true);
                    }
                }
                catch { }
                onProgress?.Invoke("Ошибка режима сидирования", 0);
                return false;
            }
        }

        /// <summary>
        /// Stops background seeding engine if running.
        /// </summary>
        public static async Task StopSeedingAsync()
        {
            ClientEngine? engine;
            TorrentManager? manager;
            CancellationTokenSource? cts;

            // Fields are copied and nulled under the lock, so with concurrent stops only one
            // caller receives the objects and the others see nulls and do nothing.
            lock (_seedingLock)
            {
                cts = _seedingCts;
                engine = _seedingEngine;
                manager = _seedingManager;

                _seedingCts = null;
                _seedingEngine = null;
                _seedingManager = null;
            }

            if (cts != null)
            {
                // The linked source is cancelled before the manager and engine are stopped.
                cts.Cancel();
                cts.Dispose();
            }

            // The manager stops before the engine, and each step catches and logs its own failure
            // so the next step still runs.
            if (manager != null)
            {
                try { await manager.StopAsync(); }
                catch (Exception ex) { App.Log("Ошибка остановки seed manager: " + ex.Message); }
            }

            if (engine != null)
            {
                try
                {
                    await engine.StopAllAsync();
                    engine.Dispose();
                    // The cache path comes from the engine's own settings, which is the
                    // per-session folder created in StartSeedingAsync.
                    Directory.Delete(engine.Settings.CacheDirectory, true);
                }
                catch (Exception ex) { App.Log("Ошибка остановки seed engine: " + ex.Message); }
            }
        }

        /// <summary>
        /// Загружает игровые файлы через торрент.
        /// </summary>
        public static async Task<bool> EnsureGameDownloadedAsync(
            string gameFolder,
            string torrentUrl,
            Action<string, int, string>? onProgress = null,
            CancellationToken cancellationToken = default)
        {
            // Same fast-fail on blank arguments as the seeding path.
            if (string.IsNullOrWhiteSpace(gameFolder) || string.IsNullOrWhiteSpace(torrentUrl))
            {
                return false;
            }

            // Stays empty until a path is assigned, so the outer finally skips deletion if the
            // method fails before that point.
            string tempTorrentPath = string.Empty;
            try
            {
                // Ensures the target exists before AddAsync maps files into it and the hash check
                // reads it.
                Directory.CreateDirectory(gameFolder);
                
                // Create a temporary torrent file from the URL
                tempTorrentPath = Path.Combine(Path.GetTempPath(), $"dalvezo_{Guid.NewGuid():N}.torrent");
                
                // Download the torrent file from the URL with timeout
                App.Log($"[DL] Загрузка торрента из: {torrentUrl}");
                // A short-lived client with a 30-second timeout; a non-success status returns
                // false, and the outer finally still deletes the temp file.
                using var httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(30);
                using (var response = await httpClient.GetAsync(torrentUrl, cancellationToken))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        App.Log($"[DL] Ошибка загрузки торрента: HTTP {(int)response.StatusCode} from {torrentUrl}");
                        return false;
                    }
                    
                    var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
                    await File.WriteAllBytesAsync(tempTorrentPath, bytes, cancellationToken);
                }
                App.Log($"[DL] Торрент сохранён в: {tempTorrentPath}");

                // Create an isolated cache directory
                string cacheDirectory = Path.Combine(Path.GetTempPath(), "dalvezo_torrent_cache", Guid.NewGuid().ToString("N"));
                // Isolated cache per download, removed in the inner finally whatever the outcome.
                Directory.CreateDirectory(cacheDirectory);
                
                // Select unique ports
                int listenPort = GetAvailablePort(PreferredPeerPort);
                int dhtPort = listenPort + 1;
                
                App.Log($"[DL] Инициализация engine. GameFolder={gameFolder}, CacheDir={cacheDirectory}, ListenPort={listenPort}, DhtPort={dhtPort}");

                // Engine configuration
                var engineSettings = new EngineSettingsBuilder
                {
                    CacheDirectory = cacheDirectory,
                    ListenEndPoints = new Dictionary<string, System.Net.IPEndPoint>
                    {
                        { "ipv4", new System.Net.IPEndPoint(System.Net.IPAddress.Any, listenPort) }
                    },
                    DhtEndPoint = new System.Net.IPEndPoint(System.Net.IPAddress.Any, dhtPort),
                    MaximumConnections = 80,
                    MaximumDownloadRate = 0, // UNLIMITED
                    MaximumUploadRate = 0, // UNLIMITED
                    AutoSaveLoadFastResume = true,
                    AutoSaveLoadDhtCache = true,
                    AutoSaveLoadMagnetLinkMetadata = true,
                    UsePartialFiles = false,
                    AllowLocalPeerDiscovery = true,
                    AllowPortForwarding = true
                }.ToSettings();

                // Declared before the inner try so the inner finally can stop and dispose it.
                ClientEngine engine;
                try
                {
                    engine = new ClientEngine(engineSettings);
                    App.Log("[DL] ClientEngine инициализирован успешно");
                }
                catch (Exception engEx)
                {
                    App.Log($"[DL] Ошибка инициализации ClientEngine: {engEx.Message}");
                    App.Log($"[DL] StackTrace: {engEx.StackTrace}");
                    if (engEx.InnerException != null)
                    {
                        App.Log($"[DL] InnerException: {engEx.InnerException.Message}");
                    }
                    // The rethrow reaches the outer catch, which sends the error status through
                    // onProgress and returns false.
                    throw;
                }

                try
                {
                    var torrent = Torrent.Load(tempTorrentPath);
                    App.Log($"[DL] Торрент загружен. Файлов в торренте: {torrent.Files.Count}");
                    
                    // Lower connection and upload-slot limits than the seeding session use (80 and
                    // 4 versus 150 and 8).
                    var managerSettings = new TorrentSettingsBuilder
                    {
                        AllowDht = true,
                        AllowPeerExchange = true,
                        CreateContainingDirectory = false,
                        MaximumConnections = 80,
                        MaximumDownloadRate = 0,
                        MaximumUploadRate = 0,
                        UploadSlots = 4
                    }.ToSettings();

                    // Files are placed directly in gameFolder because CreateContainingDirectory is
                    // false.
                    var manager = await engine.AddAsync(torrent, gameFolder, managerSettings);
                    // Cancelling the token stops the manager in the background, which also
                    // interrupts the hash check; the registration is disposed when this block
                    // exits, and StopManagerQuietlyAsync logs instead of throwing since its task
                    // is discarded.
                    using var cancellationRegistration = cancellationToken.Register(() => _ = StopManagerQuietlyAsync(manager));
                    manager.PeerConnected += (_, args) => App.Log($"[DL] Peer подключён: {args.Peer}");
                    manager.PeerDisconnected += (_, args) => App.Log($"[DL] Peer отключён: {args.Peer}");
                    manager.ConnectionAttemptFailed += (_, args) => App.Log($"[DL] Не удалось подключиться к peer {args.Peer}: {args.Reason}");
                    manager.PeersFound += (_, args) => App.Log($"[DL] Tracker peer result: new={args.NewPeers}, existing={args.ExistingPeers}");
                    // Scales the event's progress as a fraction, so 0.457 becomes 45 after
                    // flooring, and clamps the result to 0–100.
                    manager.PieceHashed += (_, args) =>
                    {
                        var hashPercent = (int)Math.Clamp(Math.Floor(args.Progress * 100.0), 0, 100);
                        onProgress?.Invoke($"Проверка файлов по хешам: {hashPercent}%", hashPercent, "Проверка");
                    };

                    // The fixed HTTP tracker is added on top of the trackers listed in the
                    // torrent.
                    await manager.TrackerManager.AddTrackerAsync(new Uri(VdsHttpTrackerUrl));
                    App.Log("[DL] Добавлен HTTP tracker VDS.");

                    App.Log("[DL] TorrentManager добавлен. Запуск загрузки...");
                    
                    App.Log("[DL] Начата проверка локальных файлов по хешам.");
                    // Passing false verifies existing files without starting the transfer, so
                    // manager.Progress reflects what is already on disk; a 60% complete install
                    // resumes at 60.
                    await manager.HashCheckAsync(false);
                    // A cancellation during the check has already stopped the manager through the
                    // registration, so the method returns false before starting it.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        App.Log("[DL] Проверка файлов отменена пользователем.");
                        return false;
                    }

                    App.Log($"[DL] Проверка локальных файлов завершена. Progress={manager.Progress:0.00}%");
                    // The first reported percentage comes straight from the hash-check result.
                    onProgress?.Invoke("Идет скачивание недостающих файлов", (int)Math.Clamp(Math.Round(manager.Progress), 0, 100), "Подключение к источникам");

                    await manager.StartAsync();
                    // The fallback peer is dialed directly on the preferred port; the returned
                    // flag only tells whether it was queued.
                    var peersAdded = await manager.AddPeerAsync(new PeerInfo(new Uri($"ipv4://{VdsPeerAddress}:{PreferredPeerPort}")));
                    App.Log($"[DL] Резервный peer VDS поставлен в очередь={peersAdded}: {VdsPeerAddress}:{PreferredPeerPort}");

                    App.Log("[DL] Принудительный announce к tracker...");
                    // Forces an announce so peers are requested now rather than at the tracker's
                    // next interval.
                    await manager.TrackerManager.AnnounceAsync(cancellationToken);
                    App.Log("[DL] Tracker announce отправлен.");

                    // Starting at now makes the first loop pass log peer status immediately, then
                    // every 10 seconds.
                    var nextPeerStatusLog = DateTime.UtcNow;

                    // Exits on cancellation, completion or the Error state. The delay below does
                    // not take the token, so a cancellation is noticed within about half a second.
                    while (!cancellationToken.IsCancellationRequested && !manager.Complete && manager.State != TorrentState.Error)
                    {
                        if (DateTime.UtcNow >= nextPeerStatusLog)
                        {
                            App.Log($"[DL] Peer status: available={manager.Peers.Available}, seeds={manager.Peers.Seeds}, leeches={manager.Peers.Leechs}, progress={manager.Progress:0.00}%");
                            nextPeerStatusLog = DateTime.UtcNow.AddSeconds(10);
                        }

                        var progress = manager.Progress;
                        var percent = (int)Math.Clamp(Math.Round(progress), 0, 100);
                        var speedBytes = manager.Monitor.DownloadRate;
                        // Summed in double on each pass from the torrent's file lengths.
                        var totalBytes = torrent.Files.Sum(file => (double)file.Length);
                        // Progress is a 0–100 percentage: a 10 GB torrent at 25 gives 7.5 GB
                        // remaining, and Math.Max keeps the result from going negative.
                        var remainingBytes = Math.Max(0, totalBytes * (1 - (progress / 100.0)));
                        var transfer = $"{percent}% | {FormatTransferSpeed(speedBytes)} | Осталось примерно {FormatEta(remainingBytes, speedBytes)}";
                        
                        // Simple progress update without logging every chunk
                        onProgress?.Invoke("Идет скачивание недостающих файлов", percent, transfer);
                        await Task.Delay(500);
                    }

                    // On cancellation the manager is stopped and false returned; the inner finally
                    // then shuts down the engine.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        App.Log("[DL] Загрузка отменена.");
                        await manager.StopAsync();
                        return false;
                    }

                    // The loop ended without completion, which leaves the Error state as the
                    // cause.
                    if (!manager.Complete)
                    {
                        App.Log("[DL] Torrent manager не завершил загрузку успешно.");
                        return false;
                    }

                    App.Log("[DL] Загрузка завершена 100%");
                    // Reports 100 with a wait message while the manager and engine are being shut
                    // down.
                    onProgress?.Invoke("Загрузка файлов завершена", 100, "Не закрывайте лаунчер, осталось совсем чуть-чуть. Ожидайте...");

                    await manager.StopAsync();
                    return true;
                }
                finally
                {
                    // Runs on success, failure and cancellation alike: engine stop errors are
                    // logged, the engine is disposed, and cache deletion errors are ignored.
                    if (engine != null)
                    {
                        try
                        {
                            await engine.StopAllAsync();
                        }
                        catch (Exception ex)
                        {
                            App.Log($"[DL] Ошибка при остановке engine: {ex.Message}");
                        }
                        engine.Dispose();
                    }
                    try { Directory.Delete(cacheDirectory, true); } catch { /* ignored */ }
                }
            }
            catch (Exception ex)
            {
                // Catches HTTP, engine, load and tracker failures, reports 0 with an error label,
                // and returns false.
                App.Log($"[DL] Критическая ошибка: {ex.Message}\n{ex.StackTrace}");
                onProgress?.Invoke("Ошибка загрузки файлов", 0, "Ошибка");
                return false;
            }
            finally
            {
                try
                {
                    // Deletes the downloaded metainfo on every exit path once its path has been
                    // assigned.
                    if (!string.IsNullOrEmpty(tempTorrentPath) && File.Exists(tempTorrentPath))
                    {
                        File.Delete(tempTorrentPath);
                        App.Log("[DL] Временный торрент файл удалён");
                    }
                }
                catch { /* ignored */ }
            }
        }

        /// <summary>
        /// Used only by the cancellation callback; catching here keeps the discarded
        /// fire-and-forget task from faulting.
        /// </summary>
        private static async Task StopManagerQuietlyAsync(TorrentManager manager)
        {
            try
            {
                await manager.StopAsync();
            }
            catch (Exception ex)
            {
                App.Log($"[DL] Ошибка остановки проверки после отмены: {ex.Message}");
            }
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or ГБ/с is reached, and formats with up to
        /// two decimals: 1536 gives "1.5 КБ/с" and 5,000,000 gives "4.77 МБ/с"; zero or negative
        /// rates give "0 Б/с".
        /// </summary>
        internal static string FormatTransferSpeed(double bytesPerSecond)
        {
            if (bytesPerSecond <= 0)
            {
                return "0 Б/с";
            }

            var units = new[] { "Б/с", "КБ/с", "МБ/с", "ГБ/с" };
            int unitIndex = 0;
            while (bytesPerSecond >= 1024 && unitIndex < units.Length - 1)
            {
                bytesPerSecond /= 1024;
                unitIndex++;
            }

            return $"{bytesPerSecond:0.##} {units[unitIndex]}";
        }

        /// <summary>
        /// Remaining bytes are checked before speed, so finished work shows "почти завершено" even
        /// at zero speed. 150 s gives "2 мин 30 сек" and 7200 s gives "2 ч 00 мин"; the 7-day cap
        /// tops out at "168 ч 00 мин".
        /// </summary>
        private static string FormatEta(double remainingBytes, double bytesPerSecond)
        {
            if (remainingBytes <= 0)
            {
                return "почти завершено";
            }

            if (bytesPerSecond <= 0)
            {
                return "расчёт...";
            }

            var eta = TimeSpan.FromSeconds(Math.Min(TimeSpan.FromDays(7).TotalSeconds, remainingBytes / bytesPerSecond));
            return eta.TotalHours >= 1
                ? $"{(int)eta.TotalHours} ч {eta.Minutes:00} мин"
                : $"{eta.Minutes} мин {eta.Seconds:00} сек";
        }

        /// <summary>
        /// Walks the torrent's files in order, normalizing both separator styles, and returns the
        /// first relative path that is absent or whose size differs; returns an empty string when
        /// every file matches. Only sizes are compared, not contents.
        /// </summary>
        private static string GetNextMissingFilePath(Torrent torrent, string gameFolder)
        {
            foreach (ITorrentFile file in torrent.Files)
            {
                string relativePath = file.Path.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
                string fullPath = Path.Combine(gameFolder, relativePath);
                if (!File.Exists(fullPath) || new FileInfo(fullPath).Length != file.Length)
                {
                    return relativePath;
                }
            }

            return string.Empty;
        }
    }
}
