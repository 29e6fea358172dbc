using System;
using DiscordRPC;

namespace MilaTix;

/// <summary>
/// Discord Rich Presence для лаунчера.
/// </summary>
public sealed class DiscordPresenceService : IDisposable
{
    // Публичный ID берётся из настроек Rich Presence в Discord Developer Portal.
    private const string DefaultApplicationId = "YOUR_DISCORD_APPLICATION_ID";
    private const string LargeImageKey = "db1abaa2-066f-4aa8-af5b-e4dcc658384d";

    private DiscordRpcClient? _client;

    /// <summary>
    /// Запускает Rich Presence. Ошибка подключения не должна блокировать лаунчер.
    /// </summary>
    public void Start()
    {
        // The environment variable takes priority; setting it to an empty or whitespace value
        // disables Rich Presence.
        var applicationId = Environment.GetEnvironmentVariable("DALVEZO_DISCORD_APP_ID") ?? DefaultApplicationId;
        if (string.IsNullOrWhiteSpace(applicationId))
        {
            App.Log("[DISCORD] Rich Presence отключён: не задан Application ID.");
            return;
        }

        try
        {
            _client = new DiscordRpcClient(applicationId)
            {
                SkipIdenticalPresence = true
            };
            _client.Initialize();
            _client.SetPresence(new RichPresence
            {
                Details = "DalveZo Launcher",
                State = "Выбирает сервер",
                Assets = new Assets
                {
                    LargeImageKey = LargeImageKey,
                    LargeImageText = "DalveZo Launcher"
                },
                Timestamps = Timestamps.Now
            });
            App.Log("[DISCORD] Rich Presence запущен.");
        }
        catch (Exception ex)
        {
            // A half-initialized client is disposed and dropped so Dispose later has nothing to
            // clear.
            _client?.Dispose();
            _client = null;
            App.Log($"[DISCORD] Не удалось запустить Rich Presence: {ex.Message}");
        }
    }

    public void Dispose()
    {
        try
        {
            // The presence is cleared before disposing so the status disappears; the field is
            // nulled even if this throws, making repeat calls harmless.
            _client?.ClearPresence();
            _client?.Dispose();
        }
        catch (Exception ex)
        {
            App.Log($"[DISCORD] Ошибка остановки Rich Presence: {ex.Message}");
        }
        finally
        {
            _client = null;
        }
    }
}
