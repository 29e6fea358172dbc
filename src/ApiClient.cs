using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace MilaTix
{
    public static class ApiClient
    {
        public static readonly string BASE_URL = SecureConfig.GetApiBaseUrl();
        public static string BuildApiUrl(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
                return BASE_URL;
            // Exactly one slash joins the parts, e.g. "api/x" or "/api/x" both give BASE_URL +
            // "/api/x".
            return BASE_URL.TrimEnd('/') + "/" + relativePath.TrimStart('/');
        }

        /// <summary>
        /// One shared client for every request; the 15 s timeout surfaces as TaskCanceledException,
        /// which GetExceptionMessage maps to a timeout message.
        /// </summary>
        private static readonly HttpClient client = new()
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        // Токены
        public static string AuthToken = string.Empty;
        public static string RefreshToken = string.Empty;
        /// <summary>
        /// Raised for every 403 response from GetAsync or PostAsync, including the refresh call,
        /// with the server's "error" text or a default reason.
        /// </summary>
        public static event Action<string>? OnBanDetected;

        /* ---------- ЗАПРОСЫ ---------- */
        public static async Task<HttpResponseMessage> GetAsync(string endpoint)
        {
            // Adds a leading slash when missing so the concatenation with BASE_URL stays valid. An
            // empty endpoint hits BASE_URL itself.
            if (!string.IsNullOrEmpty(endpoint) && !endpoint.StartsWith("/"))
                endpoint = "/" + endpoint;

            var request = new HttpRequestMessage(HttpMethod.Get, BASE_URL + endpoint);
            // Every request carries the machine id header; the bearer header is added only while
            // AuthToken is non-empty.
            request.Headers.Add("X-Hwid", GetHWID());
            if (!string.IsNullOrEmpty(AuthToken))
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", AuthToken);
            var response = await client.SendAsync(request);
            await CheckBan(response);
            return response;
        }

        public static async Task<HttpResponseMessage> PostAsync(string endpoint, string jsonBody)
        {
            if (!string.IsNullOrEmpty(endpoint) && !endpoint.StartsWith("/"))
                endpoint = "/" + endpoint;

            var request = new HttpRequestMessage(HttpMethod.Post, BASE_URL + endpoint);
            request.Headers.Add("X-Hwid", GetHWID());
            if (!string.IsNullOrEmpty(AuthToken))
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", AuthToken);

            // A null body is sent as empty JSON content, not as a request without content.
            request.Content = new StringContent(jsonBody ?? "", Encoding.UTF8, "application/json");
            var response = await client.SendAsync(request);
            await CheckBan(response);
            return response;
        }

        // ===================== ПРОВЕРКА БАНА =====================
        private static async Task CheckBan(HttpResponseMessage response)
        {
            // Only 403 is treated as a ban. The body is read here, and a body that is not JSON
            // still triggers the event with the default reason.
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                string content = await response.Content.ReadAsStringAsync();
                try
                {
                    using var doc = JsonDocument.Parse(content);
                    if (doc.RootElement.TryGetProperty("error", out var errorProp))
                        OnBanDetected?.Invoke(errorProp.GetString() ?? "Причина не указана");
                    else
                        OnBanDetected?.Invoke("Причина не указана");
                }
                catch { OnBanDetected?.Invoke("Причина не указана"); }
            }
        }
        // ==========================================================

        // ------------------ ВСПОМОГАТЕЛЬНЫЕ ------------------

        public static string GetHWID()
        {
            return HwidManager.GetMachineHwid();
        }

        public static async Task<string> GetErrorMessageAsync(HttpResponseMessage response, string operation)
        {
            string serverError = string.Empty;
            try
            {
                var content = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(content);
                if (doc.RootElement.TryGetProperty("error", out var errorProp))
                    serverError = errorProp.GetString() ?? string.Empty;
                else if (doc.RootElement.TryGetProperty("message", out var messageProp))
                    serverError = messageProp.GetString() ?? string.Empty;
            }
            catch { }

            // 404 and 503 share the "temporarily unavailable" text. Server detail is appended only
            // for 403 and 400; Trim removes the trailing space when it is empty.
            return response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => $"{operation}: сессия истекла. Войдите в аккаунт заново.",
                HttpStatusCode.Forbidden => $"{operation}: доступ запрещён. {serverError}".Trim(),
                HttpStatusCode.BadRequest => $"{operation}: сервер отклонил запрос. {serverError}".Trim(),
                HttpStatusCode.NotFound => $"{operation}: сервис временно недоступен. Попробуйте позже.",
                HttpStatusCode.ServiceUnavailable => $"{operation}: сервис временно недоступен. Попробуйте позже.",
                HttpStatusCode.BadGateway or HttpStatusCode.GatewayTimeout => $"{operation}: сервис не отвечает. Проверьте интернет и попробуйте позже.",
                _ => $"{operation}: произошла ошибка. Попробуйте ещё раз позже."
            };
        }

        public static string GetExceptionMessage(Exception exception, string operation)
        {
            return exception switch
            {
                TaskCanceledException => $"{operation}: превышено время ожидания. Проверьте интернет и попробуйте ещё раз.",
                HttpRequestException => $"{operation}: не удалось подключиться к сервису. Проверьте интернет и попробуйте ещё раз.",
                _ => $"{operation}: {exception.Message}"
            };
        }

        /* ---------- refresh token ---------- */
        public static async Task<bool> TryRefreshTokenAsync()
        {
            // Both tokens are replaced only when the response has both fields; any failure leaves
            // the old tokens and returns false.
            if (string.IsNullOrEmpty(RefreshToken)) return false;

            try
            {
                var body = JsonSerializer.Serialize(new { refreshToken = RefreshToken });
                var resp = await PostAsync("/api/auth/refresh", body);
                if (!resp.IsSuccessStatusCode) return false;

                var json = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.TryGetProperty("token", out var tok) && root.TryGetProperty("refresh_token", out var refTok))
                {
                    AuthToken = tok.GetString();
                    RefreshToken = refTok.GetString();
                    return true;
                }
            }
            catch { }
            return false;
        }

        /* ---------- ЭНДПОИНТ /game/config ---------- */
        public static Task<GameConfig?> GetGameConfigAsync()
        {
            return GetGameConfigAsync(string.Empty);
        }

        public static async Task<GameConfig?> GetGameConfigAsync(string serverId)
        {
            try
            {
                // The server id is escaped, so ids containing slashes or spaces stay a single path
                // segment.
                var endpoint = string.IsNullOrWhiteSpace(serverId)
                    ? "/api/game/config"
                    : $"/api/game/config/{Uri.EscapeDataString(serverId)}";
                var response = await GetAsync(endpoint);
                if (!response.IsSuccessStatusCode)
                {
                    App.Log($"Ошибка получения конфига: {response.StatusCode}");
                    return null;
                }
                var json = await response.Content.ReadAsStringAsync();
                // Fields missing from the JSON keep GameConfig's defaults; a "null" body returns
                // null.
                return JsonSerializer.Deserialize<GameConfig>(json);
            }
            catch (Exception ex)
            {
                App.Log($"Исключение при получении конфига: {ex.Message}");
                return null;
            }
        }
    }
}
