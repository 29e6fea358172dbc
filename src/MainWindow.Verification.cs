/*
 * Checks a game folder against a server manifest that points to a torrent. It fetches the
 * manifest, confirms that the torrent file at its HTTPS URL has the info hash the manifest
 * declares, and reads the file list from that torrent. If a cache kept for each folder shows that
 * nothing changed since the last successful pass, the check ends early. Otherwise it checks free
 * space, lets the torrent downloader hash-check and fill in files, saves the cache, checks sizes
 * again and deletes files the torrent does not list. The steps share the window's verification
 * fields (token source, last error, byte counters) and report through SetVerificationUi.
 */
using DiscordRPC;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Interop;
using MonoTorrent;
using MonoTorrent.Client;

namespace MilaTix
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns true only when every file listed in the torrent exists with its expected size
        /// after the download step, or when the cache shows an unchanged folder. Every failure
        /// stores its text in _lastVerificationError and returns false instead of throwing.
        /// </summary>
        private async Task<bool> VerifyGameFilesAsync(string gameFolder)
        {
            // A non-null _verificationCts means a run is already in progress. A second call
            // returns false before touching any shared field, so only one run owns the state
            // below.
            if (_verificationCts != null)
            {
                App.Log("[VERIFY] Повторный запуск отклонён: проверка уже выполняется.");
                return false;
            }

            using var verificationCts = new CancellationTokenSource();
            // Storing the source in the field arms the guard above. The finally block clears the
            // field only if it still refers to this source.
            _verificationCts = verificationCts;
            _verificationGameFolder = gameFolder;
            // Per-run state is reset before the first await, so the error, start time and byte
            // counters describe this run only.
            Volatile.Write(ref _verificationDownloadMode, 0);
            _lastVerificationError = string.Empty;
            _verificationStartedAt = DateTime.UtcNow;
            _verificationBytesProcessed = 0;
            _verificationTotalBytes = 0;

            App.Log($"[VERIFY] Начало проверки файлов. GameFolder={gameFolder}, TokenPresent={!string.IsNullOrEmpty(UserSession.Token)}");
            SetVerificationUi(true, "Проверка целостности файлов...", 0, "Подготовка");

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, ApiClient.BuildApiUrl("api/game/manifest"));
                // The bearer header is added only when the session holds a token; otherwise the
                // manifest is requested without authorization.
                if (!string.IsNullOrEmpty(UserSession.Token))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", UserSession.Token);
                }

                App.Log("[VERIFY] Запрос /api/game/manifest");
                // The run's token cancels this request. The resulting OperationCanceledException
                // reaches the cancel handler below, not the general one.
                using var response = await httpClient.SendAsync(request, verificationCts.Token);
                if (!response.IsSuccessStatusCode)
                {
                    _lastVerificationError = await ApiClient.GetErrorMessageAsync(response, "Проверка файлов");
                    App.Log($"[VERIFY] Ошибка получения манифеста: {response.StatusCode}. Ошибка={_lastVerificationError}");
                    SetVerificationUi(true, "Ошибка проверки файлов", 0, _lastVerificationError);
                    return false;
                }

                var payload = await response.Content.ReadAsStringAsync();
                App.Log($"[VERIFY] Манифест получен. Длина={payload.Length}");
                var payloadTrimmed = payload.TrimStart();
                // A blank body, or one whose first non-space character is '<', is treated as an
                // HTML or XML page rather than JSON. Only the first 200 characters go to the log.
                if (string.IsNullOrWhiteSpace(payload) || payloadTrimmed.StartsWith("<") || payloadTrimmed.StartsWith("<?xml"))
                {
                    _lastVerificationError = "Сервер вернул HTML вместо манифеста проверки файлов. Проверьте домен и проксирование /api/*.";
                    App.Log(_lastVerificationError + " Тело: " + payload.Substring(0, Math.Min(200, payload.Length)));
                    SetVerificationUi(true, "Некорректный манифест", 0, _lastVerificationError);
                    return false;
                }

                // The URL must pass validation before it is used. ValidateTorrentSourceAsync
                // writes _lastVerificationError itself on every failure path.
                if (!await ValidateTorrentSourceAsync(payload))
                {
                    App.Log("[VERIFY] Torrent-проверка не прошла: " + (_lastVerificationError ?? "неизвестная ошибка"));
                    SetVerificationUi(true, "Неверный torrent-источник", 0, _lastVerificationError);
                    return false;
                }
                else
                {
                    App.Log("[VERIFY] Torrent-проверка успешно завершена.");
                }

                // Reads the URL again using the same key order as the validation, so both steps
                // use the same address.
                if (!TryGetTorrentUrl(payload, out var torrentUrl) || string.IsNullOrWhiteSpace(torrentUrl))
                {
                    _lastVerificationError = "Манифест не содержит torrentUrl.";
                    App.Log("[VERIFY] " + _lastVerificationError);
                    return false;
                }

                // The file list comes from the torrent metadata, not from the manifest JSON. An
                // empty list covers both a failed download or parse (logged inside) and a torrent
                // that lists no files.
                var manifest = await GetTorrentManifestAsync(torrentUrl);
                if (manifest.Count == 0)
                {
                    _lastVerificationError = "Не удалось прочитать список файлов из torrent-метаданных.";
                    App.Log("[VERIFY] " + _lastVerificationError);
                    SetVerificationUi(true, "Некорректный torrent", 0, _lastVerificationError);
                    return false;
                }
                App.Log($"[VERIFY] Список файлов получен из torrent: {manifest.Count}");
                // Recorded as soon as the file list is read, so it is set even if a later step
                // fails.
                _lastVerifiedTorrentUrl = torrentUrl;
                // Returns an empty string when the manifest has no camelCase hash key. An empty
                // hash turns off both the cache lookup and the cache save.
                var torrentInfoHash = GetTorrentInfoHash(payload);

                var executablePath = TryResolveGameExecutablePath(gameFolder);
                // The cache shortcut is tried only when the game executable can be found somewhere
                // under the folder.
                if (executablePath != null && TryUseVerificationCache(gameFolder, torrentInfoHash, torrentUrl, manifest))
                {
                    SetVerificationUi(true, "Файлы игры уже проверены", 100, "Кэш");
                    App.Log("[VERIFY] Torrent не изменился и локальные файлы не менялись. Полную проверку пропускаем.");
                    // Waits 150 ms after queuing the cached status before returning.
                    await Task.Delay(150);
                    return true;
                }

                // Quick pass that stops at the first missing file or size mismatch. Entries with a
                // size of zero or less only need to exist. The result only chooses the status text
                // shown before the downloader runs.
                bool missingAny = false;
                foreach (var item in manifest)
                {
                    // Torrent paths may use either separator. Both are turned into the platform
                    // separator before the path is joined to the folder.
                    var relative = item.Path.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
                    var localPath = Path.Combine(gameFolder, relative);
                    if (!File.Exists(localPath))
                    {
                        missingAny = true;
                        break;
                    }
                    if (item.Size > 0 && new FileInfo(localPath).Length != item.Size)
                    {
                        missingAny = true;
                        break;
                    }
                }

                if (executablePath != null && !missingAny)
                {
                    App.Log($"[VERIFY] Файлы по размеру на месте: {gameFolder}. Запускаем полную torrent HashCheck.");
                }

                // Estimates the bytes still needed: the expected size of each file that is absent
                // or has the wrong length. For example, files of 100, 200 and 300 bytes, where the
                // 200-byte file is missing and the 300-byte one is 250 bytes long, give 500.
                // Entries with a size of zero or less add 0.
                var missingBytes = manifest.Sum(item =>
                {
                    var relative = item.Path.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
                    var localPath = Path.Combine(gameFolder, relative);
                    return !File.Exists(localPath) || item.Size <= 0 || new FileInfo(localPath).Length != item.Size
                        ? Math.Max(0L, item.Size)
                        : 0L;
                });

                // HasEnoughFreeSpace sets the error and the panel text itself before returning
                // false.
                if (!HasEnoughFreeSpace(gameFolder, missingBytes))
                {
                    return false;
                }

                // Becomes true once the downloader reports its "downloading missing files" status
                // (compared case-insensitively). After that, the final loop stops replacing the
                // panel text with the integrity-check speed.
                bool statusWasDownloadDisplayed = false;
                if (!string.IsNullOrWhiteSpace(torrentUrl))
                {
                    SetVerificationUi(true, missingAny ? "Подготовка загрузки недостающих файлов..." : "Проверка файлов по хешам...", 0, "Проверка");
                    // The downloader receives the folder, URL, run token and a callback. Each
                    // status, percent and speed it reports is passed to the panel unchanged.
                    if (!await TorrentGameDownloader.EnsureGameDownloadedAsync(gameFolder, torrentUrl, (status, percent, speed) =>
                    {
                        statusWasDownloadDisplayed |= status.Equals("Идет скачивание недостающих файлов", StringComparison.OrdinalIgnoreCase);
                        SetVerificationUi(true, status, percent, speed);
                    }, verificationCts.Token))
                    {
                        // A cancelled download also returns false; it ends as a cancelled check.
                        verificationCts.Token.ThrowIfCancellationRequested();
                        _lastVerificationError = "Не удалось загрузить недостающие файлы игры.";
                        App.Log(_lastVerificationError + " URL: " + torrentUrl);
                        SetVerificationUi(true, "Ошибка загрузки файлов", 0, _lastVerificationError);
                        return false;
                    }

                    // Saved right after the downloader succeeds, recording each file's current
                    // length and write time. Later runs compare against these values in
                    // TryUseVerificationCache.
                    SaveVerificationCache(gameFolder, torrentInfoHash, torrentUrl, manifest);
                }

                // Cancellation that arrives without an exception ends the run here with false. The
                // error text stays empty, so no error message is shown.
                if (verificationCts.Token.IsCancellationRequested)
                {
                    return false;
                }

                // Only positive sizes count toward the total. Together with
                // _verificationBytesProcessed this drives the speed shown in the loop below.
                _verificationTotalBytes = manifest.Sum(x => x.Size <= 0 ? 0L : x.Size);
                bool allOk = true;
                // Final pass that, unlike the quick pass, does not stop early. It reports each
                // missing or wrong-sized file and clears allOk, while the progress bar keeps
                // advancing.
                for (int i = 0; i < manifest.Count; i++)
                {
                    var item = manifest[i];
                    var relative = item.Path.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
                    var localPath = Path.Combine(gameFolder, relative);
                    var relativeDisplay = relative.Replace(gameFolder + Path.DirectorySeparatorChar, string.Empty, StringComparison.OrdinalIgnoreCase);

                    if (!File.Exists(localPath))
                    {
                        App.Log("Файл отсутствует: " + item.Path);
                        allOk = false;
                        // Integer progress: for the fifth of ten files (i = 4), (4 + 1) * 100 / 10
                        // = 50.
                        SetVerificationUi(true,
                            "Отсутствует файл: " + relativeDisplay,
                            Math.Min(100, (i + 1) * 100 / Math.Max(1, manifest.Count)),
                            "Проверка завершена с ошибкой");
                        continue;
                    }

                    var fileInfo = new FileInfo(localPath);
                    // Adds the expected size, or the real length when no positive size is known.
                    // The bytes are added before the size comparison, so a wrong-sized file still
                    // counts toward the speed.
                    _verificationBytesProcessed += Math.Max(0L, item.Size > 0 ? item.Size : fileInfo.Length);
                    // The list cannot be empty at this point because that case returned earlier.
                    // For the first of three files the value is 33.33…, cast to 33 below.
                    float percent = manifest.Count == 0
                        ? 0
                        : (float)(i + 1) / manifest.Count * 100f;

                    if (item.Size > 0 && fileInfo.Length != item.Size)
                    {
                        App.Log($"Размер файла не совпадает для {item.Path}: ожидался {item.Size}, получен {fileInfo.Length}");
                        allOk = false;
                        SetVerificationUi(true,
                            "Файл повреждён: " + relativeDisplay,
                            (int)Math.Min(100, percent),
                            "Повторная проверка");
                        continue;
                    }

                    // Average rate since the run started, so the time spent fetching the manifest
                    // and downloading is included. For example, 2 GB processed after 20 s shows
                    // about 100 MB/s.
                    var elapsed = DateTime.UtcNow - _verificationStartedAt;
                    double speed = elapsed.TotalSeconds > 0
                        ? _verificationBytesProcessed / elapsed.TotalSeconds
                        : 0;

                    if (!statusWasDownloadDisplayed)
                    {
                        SetVerificationUi(true,
                            "Проверка целостности файлов...",
                            (int)Math.Min(100, percent),
                            TorrentGameDownloader.FormatTransferSpeed(speed));
                    }
                }

                // Cleanup runs only when every file matched. A failed run leaves extra files where
                // they are.
                if (allOk)
                {
                    var removed = RemoveFilesOutsideManifest(gameFolder, manifest);
                    if (removed > 0)
                    {
                        App.Log($"[VERIFY] Удалены устаревшие файлы вне манифеста: {removed}");
                        SetVerificationUi(true, $"Удалены устаревшие файлы: {removed}", 100, "Готово");
                    }

                    // Both panel updates go through the dispatcher in call order, so a "removed"
                    // message is immediately replaced by this final confirmation.
                    SetVerificationUi(true, "Файлы игры подтверждены", 100, "Готово");
                    // Waits 400 ms after the confirmation before returning true.
                    await Task.Delay(400);
                }
                return allOk;
            }
            catch (OperationCanceledException) when (verificationCts.Token.IsCancellationRequested)
            {
                _lastVerificationError = string.Empty;
                App.Log("[VERIFY] Проверка отменена пользователем.");
                SetVerificationUi(true, "Проверка отменена", 0, "Остановлено");
                return false;
            }
            catch (Exception ex)
            {
                _lastVerificationError = ApiClient.GetExceptionMessage(ex, "Проверка файлов");
                App.Log(_lastVerificationError);
                SetVerificationUi(true, "Ошибка проверки файлов", 0, _lastVerificationError);
                return false;
            }
            finally
            {
                // When error text is set, the panel ends on a general stopped status that carries
                // that text. After a user cancel the text is empty, so the cancel status stays on
                // screen.
                if (_lastVerificationError.Length > 0)
                {
                    SetVerificationUi(true, "Проверка остановлена", 0, _lastVerificationError);
                }

                // Clears the shared field only if it still points to this run's source, which is
                // disposed when the method exits.
                if (ReferenceEquals(_verificationCts, verificationCts))
                {
                    _verificationCts = null;
                }
            }
        }

        /// <summary>
        /// Builds one cache file per game folder under the user's local application data. The name
        /// is the uppercase hex SHA-256 (64 characters) of the full folder path with trailing
        /// separators removed, so a path written with or without a final slash maps to the same
        /// file.
        /// </summary>
        private static string GetVerificationCachePath(string gameFolder)
        {
            using var sha = SHA256.Create();
            var pathBytes = Encoding.UTF8.GetBytes(Path.GetFullPath(gameFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            var key = Convert.ToHexString(sha.ComputeHash(pathBytes));
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DalveZo Launcher",
                "VerificationCache",
                key + ".json");
        }

        /// <summary>
        /// Reads only the camelCase "torrentInfoHash" key. Any parse error, missing key or
        /// non-string value gives an empty string, which turns off caching.
        /// </summary>
        private static string GetTorrentInfoHash(string payload)
        {
            try
            {
                using var document = JsonDocument.Parse(payload);
                if (document.RootElement.TryGetProperty("torrentInfoHash", out var hash) && hash.ValueKind == JsonValueKind.String)
                {
                    return hash.GetString() ?? string.Empty;
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// A cache hit requires all of the following: a non-blank hash, an existing cache file that
        /// parses, a matching hash and URL (ignoring case), the same file count, and for each
        /// manifest path a cache entry whose size and last-write ticks exactly equal the local
        /// file's. The comparison uses the cached size, not the torrent size. Any exception is
        /// logged and counted as a miss.
        /// </summary>
        private static bool TryUseVerificationCache(string gameFolder, string torrentInfoHash, string torrentUrl, List<GameManifestFile> manifest)
        {
            if (string.IsNullOrWhiteSpace(torrentInfoHash)) return false;

            try
            {
                var cachePath = GetVerificationCachePath(gameFolder);
                if (!File.Exists(cachePath)) return false;

                var cache = JsonSerializer.Deserialize<VerificationCache>(File.ReadAllText(cachePath));
                if (cache == null ||
                    !string.Equals(cache.TorrentInfoHash, torrentInfoHash, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(cache.TorrentUrl, torrentUrl, StringComparison.OrdinalIgnoreCase) ||
                    cache.Files.Count != manifest.Count)
                {
                    return false;
                }

                foreach (var manifestFile in manifest)
                {
                    // Paths are matched ignoring case. Each manifest file searches the cached list
                    // from the start.
                    var cacheFile = cache.Files.FirstOrDefault(file => string.Equals(file.Path, manifestFile.Path, StringComparison.OrdinalIgnoreCase));
                    var localPath = Path.Combine(gameFolder, manifestFile.Path.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar));
                    if (cacheFile == null || !File.Exists(localPath)) return false;
                    if (new FileInfo(localPath).Length != cacheFile.Size) return false;
                    // A file rewritten with the same length is still caught because its write time
                    // changes at tick precision.
                    if (File.GetLastWriteTimeUtc(localPath).Ticks != cacheFile.LastWriteUtcTicks) return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                App.Log("[VERIFY] Не удалось использовать cache проверки: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Records the hash, URL and each file's current length and UTC write ticks. If any listed
        /// file is missing, reading its length throws, and the catch below skips the whole save
        /// after logging it.
        /// </summary>
        private static void SaveVerificationCache(string gameFolder, string torrentInfoHash, string torrentUrl, List<GameManifestFile> manifest)
        {
            if (string.IsNullOrWhiteSpace(torrentInfoHash)) return;

            try
            {
                var cache = new VerificationCache
                {
                    TorrentInfoHash = torrentInfoHash,
                    TorrentUrl = torrentUrl,
                    Files = manifest.Select(file =>
                    {
                        var localPath = Path.Combine(gameFolder, file.Path.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar));
                        var info = new FileInfo(localPath);
                        return new VerificationCacheFile
                        {
                            Path = file.Path,
                            Size = info.Length,
                            LastWriteUtcTicks = info.LastWriteTimeUtc.Ticks
                        };
                    }).ToList()
                };

                var cachePath = GetVerificationCachePath(gameFolder);
                Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
                // Overwrites the previous cache for this folder with indented JSON.
                File.WriteAllText(cachePath, JsonSerializer.Serialize(cache, new JsonSerializerOptions { WriteIndented = true }));
                App.Log("[VERIFY] Результат проверки сохранён в локальный cache.");
            }
            catch (Exception ex)
            {
                App.Log("[VERIFY] Не удалось сохранить cache проверки: " + ex.Message);
            }
        }

        /// <summary>
        /// Requires the estimated bytes plus a 512 MiB reserve on the drive that holds the folder.
        /// For example, 3 GiB still needed requires 3.5 GiB free. If the root cannot be found or
        /// reading the drive throws, it returns true, so the check never blocks a run because of
        /// its own errors.
        /// </summary>
        private bool HasEnoughFreeSpace(string gameFolder, long requiredBytes)
        {
            try
            {
                var root = Path.GetPathRoot(Path.GetFullPath(gameFolder));
                if (string.IsNullOrWhiteSpace(root)) return true;

                const long safetyReserveBytes = 512L * 1024 * 1024;
                var drive = new DriveInfo(root);
                var available = drive.AvailableFreeSpace;
                var required = requiredBytes + safetyReserveBytes;
                if (available >= required) return true;

                _lastVerificationError =
                    $"Недостаточно места на диске. Требуется примерно {FormatBytes(required)}, доступно {FormatBytes(available)}.";
                App.Log("[VERIFY] " + _lastVerificationError + " Диск=" + root);
                SetVerificationUi(true, "Недостаточно места на диске", 0, _lastVerificationError);
                return false;
            }
            catch (Exception ex)
            {
                App.Log("[VERIFY] Не удалось проверить свободное место: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or terabytes are reached, and shows at
        /// most two decimals. For example, 1536 becomes 1.5 with the kilobyte suffix. Negative
        /// input is shown as 0.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            string[] suffixes = ["Б", "КБ", "МБ", "ГБ", "ТБ"];
            double value = Math.Max(0, bytes);
            int index = 0;
            while (value >= 1024 && index < suffixes.Length - 1)
            {
                value /= 1024;
                index++;
            }
            return $"{value:0.##} {suffixes[index]}";
        }

        /// <summary>
        /// Deletes every file under the folder that the torrent does not list, except files inside
        /// the Profiles and steam_settings folders and the cache file. It then deletes empty
        /// folders and returns the number of files deleted. Any exception stops the cleanup, is
        /// logged, and the count so far is returned.
        /// </summary>
        private static int RemoveFilesOutsideManifest(string gameFolder, List<GameManifestFile> manifest)
        {
            // The root always ends with exactly one separator, so the prefix test below cannot
            // match a sibling folder whose name only starts with the same text.
            var root = Path.GetFullPath(gameFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            // Expected paths are resolved to full paths and compared ignoring case, matching how
            // the enumerated files are resolved.
            var expected = manifest.Select(file => Path.GetFullPath(Path.Combine(gameFolder,
                    file.Path.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar))))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var protectedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                Path.Combine(root, "Profiles"),
                Path.Combine(root, "steam_settings")
            };
            var cachePath = Path.GetFullPath(GetVerificationCachePath(gameFolder));

            var removed = 0;
            try
            {
                foreach (var filePath in Directory.EnumerateFiles(gameFolder, "*", SearchOption.AllDirectories))
                {
                    var fullPath = Path.GetFullPath(filePath);
                    // Files whose resolved path lies outside the root are left alone.
                    if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(fullPath, cachePath, StringComparison.OrdinalIgnoreCase)) continue;
                    if (expected.Contains(fullPath)) continue;
                    // Anything below a protected folder is kept, at any depth.
                    if (protectedDirectories.Any(directory =>
                            fullPath.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    File.Delete(fullPath);
                    removed++;
                }

                // Sorting by path length, longest first, puts children before their parents. For
                // example, root\a\b is removed before root\a, so a parent left empty by that
                // removal is also deleted.
                foreach (var directory in Directory.EnumerateDirectories(gameFolder, "*", SearchOption.AllDirectories)
                             .OrderByDescending(path => path.Length))
                {
                    var fullPath = Path.GetFullPath(directory);
                    // The protected folders themselves are kept even when empty.
                    if (protectedDirectories.Contains(fullPath)) continue;
                    if (!Directory.EnumerateFileSystemEntries(directory).Any())
                    {
                        Directory.Delete(directory);
                    }
                }
            }
            catch (Exception ex)
            {
                App.Log("[VERIFY] Ошибка очистки устаревших файлов: " + ex.Message);
            }

            return removed;
        }

        /// <summary>
        /// Downloads the torrent with the shared client and loads it with MonoTorrent, mapping each
        /// file's path and length. Any failure is logged and gives an empty list, which the caller
        /// treats as an unreadable torrent.
        /// </summary>
        private static async Task<List<GameManifestFile>> GetTorrentManifestAsync(string torrentUrl)
        {
            try
            {
                var raw = await httpClient.GetByteArrayAsync(torrentUrl);
                using var stream = new MemoryStream(raw, writable: false);
                var torrent = Torrent.Load(stream);
                return torrent.Files.Select(file => new GameManifestFile
                {
                    Path = file.Path,
                    Size = file.Length
                }).ToList();
            }
            catch (Exception ex)
            {
                App.Log("[VERIFY] Ошибка чтения списка файлов torrent: " + ex.Message);
                return new List<GameManifestFile>();
            }
        }

        /// <summary>
        /// Accepts the camelCase keys first, then the snake_case ones, and requires both the URL
        /// and the hash. The URL must use HTTPS. The torrent is downloaded, its info hash is
        /// computed and compared with the manifest's hash ignoring case. Every failure, including
        /// exceptions, stores a message in _lastVerificationError.
        /// </summary>
        private async Task<bool> ValidateTorrentSourceAsync(string payload)
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(payload);
                var root = doc.RootElement;
                string? torrentUrl = null;
                string? torrentInfoHash = null;

                if (root.TryGetProperty("torrentUrl", out var payloadTorrentUrl) && payloadTorrentUrl.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    torrentUrl = payloadTorrentUrl.GetString();
                }
                else if (root.TryGetProperty("torrent_url", out var payloadTorrentUrlSnake) && payloadTorrentUrlSnake.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    torrentUrl = payloadTorrentUrlSnake.GetString();
                }

                if (root.TryGetProperty("torrentInfoHash", out var payloadHash) && payloadHash.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    torrentInfoHash = payloadHash.GetString();
                }
                else if (root.TryGetProperty("torrent_info_hash", out var payloadHashSnake) && payloadHashSnake.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    torrentInfoHash = payloadHashSnake.GetString();
                }

                if (string.IsNullOrWhiteSpace(torrentUrl) || string.IsNullOrWhiteSpace(torrentInfoHash))
                {
                    _lastVerificationError = "Манифест не содержит torrentUrl/torrentInfoHash. Для оригинальной логики это ошибка верификации.";
                    App.Log("[VERIFY] " + _lastVerificationError);
                    return false;
                }

                if (!torrentUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    _lastVerificationError = "Torrent source must be delivered over HTTPS.";
                    App.Log("[VERIFY] " + _lastVerificationError + " URL: " + torrentUrl);
                    return false;
                }

                App.Log("[VERIFY] Проверка torrent source: " + torrentUrl);
                // A separate client with a 15-second timeout limits this download. The run's
                // cancellation token is not passed here.
                using var torrentClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                var raw = await torrentClient.GetByteArrayAsync(torrentUrl);
                var actualHash = ComputeTorrentInfoHashFromBytes(raw);

                if (string.IsNullOrWhiteSpace(actualHash))
                {
                    _lastVerificationError = "Не удалось прочитать torrent-метаданные из источника.";
                    App.Log("[VERIFY] " + _lastVerificationError + " URL: " + torrentUrl);
                    return false;
                }

                if (!string.Equals(actualHash, torrentInfoHash, StringComparison.OrdinalIgnoreCase))
                {
                    _lastVerificationError = "Torrent source mismatch: manifest and real torrent file differ.";
                    App.Log("[VERIFY] " + _lastVerificationError + " manifest=" + torrentInfoHash + ", actual=" + actualHash + ", url=" + torrentUrl);
                    return false;
                }

                App.Log("[VERIFY] Torrent hash совпал: manifest=" + torrentInfoHash + ", actual=" + actualHash);
                return true;
            }
            catch (Exception ex)
            {
                _lastVerificationError = "Ошибка проверки torrent source: " + ex.Message;
                App.Log("[VERIFY] " + _lastVerificationError);
                return false;
            }
        }

        /// <summary>
        /// Parses only the first bencoded value and ignores any bytes after it. The "info"
        /// dictionary is re-encoded and hashed with SHA-1, following the BitTorrent v1 info-hash
        /// rule, and returned as 40 lowercase hex characters. Any parse failure or unsupported
        /// value gives an empty string.
        /// </summary>
        private static string ComputeTorrentInfoHashFromBytes(byte[] raw)
        {
            if (raw == null || raw.Length == 0) return string.Empty;
            var pos = 0;

            try
            {
                var root = ParseBencodeValue(raw, ref pos) as Dictionary<string, object>;
                if (root == null || !root.TryGetValue("info", out var infoObj) || infoObj is not Dictionary<string, object> info)
                {
                    return string.Empty;
                }

                var infoBencode = EncodeCanonicalBencode(info);
                using var sha = SHA1.Create();
                var hash = sha.ComputeHash(infoBencode);
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Collects the encoding in memory and returns it as one byte array for hashing.
        /// </summary>
        private static byte[] EncodeCanonicalBencode(object value)
        {
            using var stream = new MemoryStream();
            WriteCanonicalBencode(value, stream);
            return stream.ToArray();
        }

        /// <summary>
        /// Dictionaries are written with keys sorted by ordinal order, each key as a UTF-8
        /// length-prefixed string. Lists are wrapped in 'l' and 'e', strings and byte arrays are
        /// length-prefixed, integers are written as i…e, and bools as i1e or i0e. For example,
        /// {"b": 1, "a": "x"} becomes d1:a1:x1:bi1ee. Any other type throws, and
        /// ComputeTorrentInfoHashFromBytes turns that into an empty result.
        /// </summary>
        private static void WriteCanonicalBencode(object value, Stream stream)
        {
            if (value is Dictionary<string, object> dict)
            {
                var keys = dict.OrderBy(x => x.Key, StringComparer.Ordinal).ToList();
                stream.WriteByte((byte)'d');
                foreach (var kv in keys)
                {
                    var keyBytes = Encoding.UTF8.GetBytes(kv.Key);
                    var prefix = Encoding.ASCII.GetBytes($"{keyBytes.Length}:");
                    stream.Write(prefix, 0, prefix.Length);
                    stream.Write(keyBytes, 0, keyBytes.Length);
                    WriteCanonicalBencode(kv.Value, stream);
                }
                stream.WriteByte((byte)'e');
                return;
            }

            if (value is List<object> list)
            {
                stream.WriteByte((byte)'l');
                foreach (var item in list)
                {
                    WriteCanonicalBencode(item, stream);
                }
                stream.WriteByte((byte)'e');
                return;
            }

            if (value is string str)
            {
                var raw = Encoding.UTF8.GetBytes(str);
                var prefix = Encoding.ASCII.GetBytes($"{raw.Length}:");
                stream.Write(prefix, 0, prefix.Length);
                stream.Write(raw, 0, raw.Length);
                return;
            }

            // Byte arrays come from ParseBencodeValue and are written back exactly as they were
            // read.
            if (value is byte[] bytes)
            {
                var prefix = Encoding.ASCII.GetBytes($"{bytes.Length}:");
                stream.Write(prefix, 0, prefix.Length);
                stream.Write(bytes, 0, bytes.Length);
                return;
            }

            if (value is int i)
            {
                var raw = Encoding.ASCII.GetBytes("i" + i + "e");
                stream.Write(raw, 0, raw.Length);
                return;
            }

            // The parser returns every integer as a long, so this branch handles all parsed
            // integers.
            if (value is long l)
            {
                var raw = Encoding.ASCII.GetBytes("i" + l + "e");
                stream.Write(raw, 0, raw.Length);
                return;
            }

            if (value is bool b)
            {
                WriteCanonicalBencode(b ? 1 : 0, stream);
                return;
            }

            throw new InvalidOperationException("Unsupported canonical bencode type: " + (value?.GetType().FullName ?? "null"));
        }

        /// <summary>
        /// Torrent callbacks arrive on worker threads, so the panel is always updated through the
        /// dispatcher, in the order the calls were made.
        /// </summary>
        private void SetVerificationUi(bool visible, string status, int percent, string detail)
        {
            // BeginInvoke queues the update and returns at once, so callers never wait for the UI
            // thread.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                VerificationPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                VerificationStatusText.Text = status;
                // Values outside 0–100 are clamped, so 120 shows as 100 and -5 as 0.
                VerificationProgressBar.Value = Math.Clamp(percent, 0, 100);
                VerificationDetailText.Text = detail;
            }));
        }

        /// <summary>
        /// Reads the manifest's "torrentUrl", else "torrent_url", as ValidateTorrentSourceAsync
        /// does; false when neither is a string or the JSON does not parse.
        /// </summary>
        private static bool TryGetTorrentUrl(string payload, out string torrentUrl)
        {
            torrentUrl = string.Empty;
            try
            {
                using var document = JsonDocument.Parse(payload);
                foreach (var name in new[] { "torrentUrl", "torrent_url" })
                {
                    if (document.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                    {
                        // A JSON null read as a string becomes empty but still returns true. The
                        // caller's blank check rejects it.
                        torrentUrl = value.GetString() ?? string.Empty;
                        return true;
                    }
                }
            }
            catch (JsonException)
            {
            }

            return false;
        }

        /// <summary>
        /// DayZ_x64.exe in the folder itself, else the first one found below it; folders that
        /// cannot be read are skipped.
        /// </summary>
        private static string? TryResolveGameExecutablePath(string folder)
        {
            // A blank or missing folder gives null, which makes the caller skip the cache.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return null;

            var direct = Path.Combine(folder, "DayZ_x64.exe");
            if (File.Exists(direct)) return direct;

            var options = new System.IO.EnumerationOptions
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible = true,
                MatchCasing = MatchCasing.CaseInsensitive
            };
            // Searches the whole tree, and the first match in the file system's enumeration order
            // wins.
            return Directory.EnumerateFiles(folder, "DayZ_x64.exe", options).FirstOrDefault();
        }

        /// <summary>
        /// Reads one bencoded value at pos and moves pos past it. Byte strings stay raw byte arrays
        /// so WriteCanonicalBencode writes them back unchanged; malformed input throws.
        /// </summary>
        private static object ParseBencodeValue(byte[] raw, ref int pos)
        {
            // The first byte chooses the type. Anything other than d, l or i is read as a
            // length-prefixed byte string.
            switch ((char)raw[pos])
            {
                case 'd':
                    pos++;
                    var dict = new Dictionary<string, object>(StringComparer.Ordinal);
                    // Reads key/value pairs until 'e'. Input that ends first throws
                    // IndexOutOfRangeException.
                    while (raw[pos] != (byte)'e')
                    {
                        var key = ParseBencodeValue(raw, ref pos) as byte[]
                                  ?? throw new InvalidDataException("Ключ словаря bencode не является строкой.");
                        // Keys are decoded as UTF-8. A repeated key keeps the last value read.
                        dict[Encoding.UTF8.GetString(key)] = ParseBencodeValue(raw, ref pos);
                    }
                    pos++;
                    return dict;
                case 'l':
                    pos++;
                    var list = new List<object>();
                    while (raw[pos] != (byte)'e')
                        list.Add(ParseBencodeValue(raw, ref pos));
                    pos++;
                    return list;
                case 'i':
                    // The integer is the text between 'i' and the next 'e'. For "i42e" at pos 0:
                    // end = 3, "42" is parsed from 2 bytes, and pos becomes 4.
                    var end = Array.IndexOf(raw, (byte)'e', pos);
                    var number = long.Parse(Encoding.ASCII.GetString(raw, pos + 1, end - pos - 1), System.Globalization.CultureInfo.InvariantCulture);
                    pos = end + 1;
                    return number;
                default:
                    // For "4:spam" at pos 0: colon = 1, length = 4, the bytes s, p, a, m are
                    // copied, and pos becomes 6.
                    var colon = Array.IndexOf(raw, (byte)':', pos);
                    var length = int.Parse(Encoding.ASCII.GetString(raw, pos, colon - pos), System.Globalization.CultureInfo.InvariantCulture);
                    var value = raw.AsSpan(colon + 1, length).ToArray();
                    pos = colon + 1 + length;
                    return value;
            }
        }
    }
}
