/*
 * Checks a server endpoint for a newer launcher build. CheckForUpdateAsync fetches JSON, reads
 * "version" and "downloadUrl", and compares that version with the running executable's version. It
 * returns a VersionInfo only when the server version is higher and a HEAD request to downloadUrl
 * succeeds. Every other outcome, including exceptions, yields null after a log line.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace MilaTix
{
    public static class UpdateManager
    {
        /// <summary>
        /// A single client shared by every check rather than created per call.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// Built once when the type initializes.
        /// </summary>
        private static readonly string VersionApiUrl = ApiClient.BuildApiUrl("api/launcher/version");

        public static async Task<VersionInfo?> CheckForUpdateAsync()
        {
            try
            {
                // Запрашиваем JSON с информацией о версии
                var resp = await client.GetAsync(VersionApiUrl);
                if (!resp.IsSuccessStatusCode)
                {
                    App.Log($"Не удалось получить версию: {resp.StatusCode}");
                    return null;
                }

                var json = await resp.Content.ReadAsStringAsync();
                App.Log($"Ответ сервера: {json}");
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // Missing properties become empty strings, which the check below rejects.
                var version = root.TryGetProperty("version", out var verEl) ? verEl.GetString() : "";
                var downloadUrl = root.TryGetProperty("downloadUrl", out var urlEl) ? urlEl.GetString() : "";
                // Changelog is always returned empty.
                var changelog = ""; // Поле не используется

                if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(downloadUrl))
                {
                    App.Log("Сервер вернул пустые данные.");
                    return null;
                }

                // Получаем локальную версию из файла EXE
                string exePath = Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
                // Reads the file version of the running executable, using an empty path if the
                // main module is unavailable.
                string localVersion = FileVersionInfo.GetVersionInfo(exePath).FileVersion ?? string.Empty;
                
                // Проверяем, была ли версия 0.0.0.0
                if (string.IsNullOrWhiteSpace(localVersion) || localVersion.StartsWith("0.0.0", StringComparison.Ordinal))
                {
                    // A blank or 0.0.0-prefixed file version is replaced by the entry assembly's
                    // version, with "0.0.0" as the last fallback.
                    localVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0";
                }
                
                if (string.IsNullOrWhiteSpace(localVersion))
                {
                    localVersion = "0.0.0";
                }
                
                App.Log($"Текущая версия лаунчера (из файла): {localVersion}");

                // Version compares numerically per component, so "1.2.10" beats "1.2.9"; a string
                // such as "1.2-beta" fails to parse and yields null.
                if (!Version.TryParse(version, out var serverVer))
                {
                    App.Log($"Не удалось распарсить серверную версию: {version}");
                    return null;
                }

                if (!Version.TryParse(localVersion, out var localVer))
                {
                    App.Log($"Не удалось распарсить текущую версию: {localVersion}");
                    return null;
                }

                // An equal or older server version means no update.
                if (serverVer > localVer)
                {
                    App.Log($"Требуется обновление: {localVer} -> {serverVer}");
                    
                    // Проверяем доступ к файлу по ссылке без скачивания
                    var headResp = await client.SendAsync(new HttpRequestMessage(HttpMethod.Head, downloadUrl));
                    // The HEAD request confirms the file is reachable without downloading it; a
                    // failure returns null even though a newer version exists.
                    if (headResp.IsSuccessStatusCode)
                    {
                        App.Log($"Файл доступен по ссылке {downloadUrl}");
                        return new VersionInfo { Version = version, DownloadUrl = downloadUrl, Changelog = changelog };
                    }
                    else
                    {
                        App.Log($"Файл не найден по ссылке {downloadUrl}, статус: {headResp.StatusCode}");
                        return null;
                    }
                }

                App.Log($"Обновление не требуется: текущая {localVer} >= серверная {serverVer}");
                return null;
            }
            catch (Exception ex)
            {
                App.Log("Ошибка проверки обновления: " + ex.Message);
            }

            return null;
        }
    }
}
