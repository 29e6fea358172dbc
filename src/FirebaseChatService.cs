using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Threading.Tasks;

namespace MilaTix;

/// <summary>
/// Клиент Firebase Realtime Database для простого глобального чата лаунчера.
/// </summary>
public sealed class FirebaseChatService
{
    private static readonly string DatabaseUrl = Environment.GetEnvironmentVariable("DALVEZO_CHAT_URL") ?? "https://launcher-chat.example";

    private static readonly HttpClient Client = new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    /// <summary>
    /// A fresh id per instance, so each running launcher counts as one separate presence entry.
    /// </summary>
    private readonly string _presenceId = Guid.NewGuid().ToString("N");

    public async Task RegisterPresenceAsync()
    {
        await UpdatePresenceAsync();
    }

    public async Task UpdatePresenceAsync()
    {
        var body = JsonSerializer.Serialize(new FirebasePresence
        {
            LastSeen = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });
        using var content = new StringContent(body, Encoding.UTF8, "application/json");
        using var response = await Client.PutAsync($"{DatabaseUrl}/presence/{_presenceId}.json", content);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Firebase presence вернул HTTP {(int)response.StatusCode}.");
        }
    }

    public async Task<int> GetOnlineCountAsync()
    {
        using var response = await Client.GetAsync($"{DatabaseUrl}/presence.json");
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Firebase presence вернул HTTP {(int)response.StatusCode}.");
        }

        var json = await response.Content.ReadAsStringAsync();
        if (string.IsNullOrWhiteSpace(json) || json == "null")
        {
            return 0;
        }

        using var document = JsonDocument.Parse(json);
        // Only entries seen within the last 45 seconds count as online; e.g. at 100000 ms,
        // LastSeen 55000 counts and 54999 does not. Entries without a numeric LastSeen are
        // skipped.
        var threshold = DateTimeOffset.UtcNow.AddSeconds(-45).ToUnixTimeMilliseconds();
        var count = 0;

        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (property.Value.TryGetProperty("LastSeen", out var lastSeen) &&
                lastSeen.ValueKind == JsonValueKind.Number &&
                lastSeen.TryGetInt64(out var value) &&
                value >= threshold)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Failures are ignored; a leftover entry stops counting after 45 seconds anyway.
    /// </summary>
    public async Task RemovePresenceAsync()
    {
        try
        {
            using var response = await Client.DeleteAsync($"{DatabaseUrl}/presence/{_presenceId}.json");
        }
        catch
        {
        }
    }

    public async Task<IReadOnlyList<FirebaseChatMessage>> LoadMessagesAsync()
    {
        using var response = await Client.GetAsync($"{DatabaseUrl}/chat/messages.json");
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Firebase вернул HTTP {(int)response.StatusCode}.");
        }

        var json = await response.Content.ReadAsStringAsync();
        if (string.IsNullOrWhiteSpace(json) || json == "null")
        {
            return Array.Empty<FirebaseChatMessage>();
        }

        using var document = JsonDocument.Parse(json);
        var messages = new List<FirebaseChatMessage>();
        // Messages with empty text are dropped; a blank nickname is replaced with the default.
        foreach (var property in document.RootElement.EnumerateObject())
        {
            var message = JsonSerializer.Deserialize<FirebaseChatMessage>(property.Value);
            if (message != null && !string.IsNullOrWhiteSpace(message.Text))
            {
                message.Key = property.Name;
                message.Text = message.Text.Trim();
                message.Nickname = string.IsNullOrWhiteSpace(message.Nickname)
                    ? "ToraPlayer"
                    : message.Nickname.Trim();
                messages.Add(message);
            }
        }

        // Sorted by Timestamp ascending because the enumeration order of the object keys is not
        // guaranteed to be chronological.
        messages.Sort((left, right) => left.Timestamp.CompareTo(right.Timestamp));
        return messages;
    }

    public async Task SendMessageAsync(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // Whitespace-only text is never sent; the trimmed text is cut to at most 100 characters.
        var message = new FirebaseChatMessage
        {
            Nickname = "ToraPlayer",
            Text = text.Trim()[..Math.Min(100, text.Trim().Length)],
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
        var body = JsonSerializer.Serialize(message);
        using var content = new StringContent(body, Encoding.UTF8, "application/json");
        using var response = await Client.PostAsync($"{DatabaseUrl}/chat/messages.json", content);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Firebase вернул HTTP {(int)response.StatusCode}.");
        }
    }
}

public sealed class FirebaseChatMessage
{
    /// <summary>
    /// Key holds the database child name and is kept out of the JSON sent to the server.
    /// </summary>
    [JsonIgnore]
    public string Key { get; set; } = string.Empty;

    public string Nickname { get; set; } = "ToraPlayer";
    public string Text { get; set; } = string.Empty;
    public long Timestamp { get; set; }
}

public sealed class FirebasePresence
{
    public long LastSeen { get; set; }
}
