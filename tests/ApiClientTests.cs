using System.Net;

namespace MilaTix.Tests;

/// <summary>
/// The shared "Launcher" collection makes these tests run one at a time, because they all change
/// static state: FakeServer.Api, the request log and ApiClient's tokens.
/// </summary>
[Collection("Launcher")]
public sealed class ApiClientTests
{
    private static FakeServer Server => FakeServer.Instance;

    [Fact]
    public async Task RequestsCarryTheMachineIdAndTheBearerTokenOnlyWhileSignedIn()
    {
        Server.Api = (_, _, _) => (200, "{}");
        // The log is cleared first so that the first entry read below is this test's own first
        // request.
        Server.Requests.Clear();
        // The path has no leading slash, yet the server is expected to receive
        // "/api/user/profile".
        await ApiClient.GetAsync("api/user/profile");
        ApiClient.AuthToken = "jwt-1";
        try
        {
            await ApiClient.PostAsync("/api/auth/login", "{}");
        }
        finally
        {
            // The token is cleared in finally, so later tests in the collection start signed out
            // even if the post throws.
            ApiClient.AuthToken = string.Empty;
        }

        var requests = Server.Requests.ToArray();
        Assert.Equal("/api/user/profile", requests[0].Path);
        // The machine id goes on every request, signed in or not.
        Assert.All(requests, request => Assert.Equal(HwidManager.GetMachineHwid(), request.Headers["X-Hwid"]));
        Assert.Null(requests[0].Headers["Authorization"]);
        Assert.Equal("Bearer jwt-1", requests[1].Headers["Authorization"]);
    }

    [Fact]
    public async Task A403RaisesTheBanWithTheServersReasonOrTheDefault()
    {
        var reasons = new List<string>();
        void Record(string reason) => reasons.Add(reason);
        ApiClient.OnBanDetected += Record;
        try
        {
            // A 403 with a JSON "error" field passes that text on as the ban reason.
            Server.Api = (_, _, _) => (403, "{\"error\":\"Использование читов\"}");
            await ApiClient.GetAsync("/api/user/profile");
            // A 403 whose body is not JSON still raises the ban, with the default reason.
            Server.Api = (_, _, _) => (403, "<html>Forbidden</html>");
            await ApiClient.PostAsync("/api/auth/login", "{}");
            // A 401 raises no ban, so three requests give only two reasons.
            Server.Api = (_, _, _) => (401, "{\"error\":\"not a ban\"}");
            await ApiClient.GetAsync("/api/user/profile");
        }
        finally
        {
            // The handler is removed because the event is static and would otherwise keep
            // recording in later tests.
            ApiClient.OnBanDetected -= Record;
        }

        Assert.Equal(new[] { "Использование читов", "Причина не указана" }, reasons);
    }

    /// <summary>
    /// Each status maps to its own prefix. A JSON "error" or "message" text is appended after it,
    /// and a body that is not JSON adds nothing. 404 and 503 share one message.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, "{}", "Вход: сессия истекла. Войдите в аккаунт заново.")]
    [InlineData(HttpStatusCode.Forbidden, "{\"error\":\"Аккаунт заблокирован\"}", "Вход: доступ запрещён. Аккаунт заблокирован")]
    [InlineData(HttpStatusCode.BadRequest, "{\"message\":\"Неверный код\"}", "Вход: сервер отклонил запрос. Неверный код")]
    [InlineData(HttpStatusCode.BadRequest, "not json", "Вход: сервер отклонил запрос.")]
    [InlineData(HttpStatusCode.NotFound, "{}", "Вход: сервис временно недоступен. Попробуйте позже.")]
    [InlineData(HttpStatusCode.ServiceUnavailable, "{}", "Вход: сервис временно недоступен. Попробуйте позже.")]
    [InlineData(HttpStatusCode.BadGateway, "{}", "Вход: сервис не отвечает. Проверьте интернет и попробуйте позже.")]
    public async Task ErrorMessagesFollowTheStatus(HttpStatusCode status, string body, string expected)
    {
        using var response = new HttpResponseMessage(status) { Content = new StringContent(body) };
        Assert.Equal(expected, await ApiClient.GetErrorMessageAsync(response, "Вход"));
    }

    [Fact]
    public void ExceptionMessagesTellATimeoutFromAFailedConnection()
    {
        Assert.Equal("Вход: превышено время ожидания. Проверьте интернет и попробуйте ещё раз.",
            ApiClient.GetExceptionMessage(new TaskCanceledException(), "Вход"));
        Assert.Equal("Вход: не удалось подключиться к сервису. Проверьте интернет и попробуйте ещё раз.",
            ApiClient.GetExceptionMessage(new HttpRequestException(), "Вход"));
    }

    [Fact]
    public async Task RefreshReplacesBothTokensOnlyWhenBothComeBack()
    {
        ApiClient.AuthToken = "jwt-1";
        ApiClient.RefreshToken = "refresh-1";
        try
        {
            // The reply has no refresh_token, so the refresh fails and neither token changes.
            Server.Api = (_, _, _) => (200, "{\"token\":\"jwt-2\"}");
            Assert.False(await ApiClient.TryRefreshTokenAsync());
            Assert.Equal(("jwt-1", "refresh-1"), (ApiClient.AuthToken, ApiClient.RefreshToken));

            // Success is answered only when the current refresh token is posted to the refresh
            // path.
            Server.Api = (_, path, body) => path == "/api/auth/refresh" && body.Contains("refresh-1")
                ? (200, "{\"token\":\"jwt-2\",\"refresh_token\":\"refresh-2\"}")
                : (400, "{}");
            Assert.True(await ApiClient.TryRefreshTokenAsync());
            Assert.Equal(("jwt-2", "refresh-2"), (ApiClient.AuthToken, ApiClient.RefreshToken));
        }
        finally
        {
            ApiClient.AuthToken = string.Empty;
            ApiClient.RefreshToken = string.Empty;
        }
    }

    [Fact]
    public async Task GameConfigEscapesTheIdKeepsDefaultsAndGivesNullOnAnError()
    {
        // The id is escaped, space to %20 and "/" to %2F, so it stays a single path segment.
        Server.Api = (_, path, _) => path == "/api/game/config/new%20horizon%2F2"
            ? (200, "{\"serverIp\":\"dayz.example\",\"mods\":[\"@CF\"]}")
            : (500, "{}");

        var config = await ApiClient.GetGameConfigAsync("new horizon/2");

        Assert.NotNull(config);
        Assert.Equal("dayz.example", config.ServerIp);
        Assert.Equal(new[] { "@CF" }, config.Mods);
        // The port is absent from the reply and keeps its default.
        Assert.Equal("2302", config.ServerPort);
        // Any other id gets a 500 here, which gives null rather than an exception.
        Assert.Null(await ApiClient.GetGameConfigAsync("chernarus"));
    }
}
