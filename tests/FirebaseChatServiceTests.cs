using System.Text;

namespace MilaTix.Tests;

[Collection("Launcher")]
public sealed class FirebaseChatServiceTests
{
    private static readonly HttpClient Http = new();
    private static FakeServer Server => FakeServer.Instance;

    private static Task PutAsync(string path, string json) =>
        Http.PutAsync($"{Server.BaseUrl}/chat-db/{path}.json", new StringContent(json, Encoding.UTF8, "application/json"));

    [Fact]
    public async Task ASentMessageComesBackTrimmedAndCutTo100Characters()
    {
        Server.ResetDatabase();
        var chat = new FirebaseChatService();

        // The 124 characters trim to 120 and are cut to 100: 60 'a' and 40 'b'.
        await chat.SendMessageAsync("  " + new string('a', 60) + new string('b', 60) + "  ");
        // A message of only spaces sends nothing, so exactly one message comes back.
        await chat.SendMessageAsync("   ");

        var message = Assert.Single(await chat.LoadMessagesAsync());
        Assert.Equal(new string('a', 60) + new string('b', 40), message.Text);
        Assert.Equal("ToraPlayer", message.Nickname);
    }

    [Fact]
    public async Task MessagesComeBackInTimeOrderWithoutEmptyOnesAndWithANickname()
    {
        Server.ResetDatabase();
        // The order comes from Timestamp, not key. k3 is dropped as blank, text is trimmed, and
        // k2's blank nickname becomes the default.
        await PutAsync("chat/messages", """
            {
              "k1": { "Nickname": "Late", "Text": " third ", "Timestamp": 300 },
              "k2": { "Nickname": "  ", "Text": "first", "Timestamp": 100 },
              "k3": { "Nickname": "Empty", "Text": "   ", "Timestamp": 50 },
              "k4": { "Nickname": "Mid", "Text": "second", "Timestamp": 200 }
            }
            """);

        var messages = await new FirebaseChatService().LoadMessagesAsync();

        Assert.Equal(new[] { "first", "second", "third" }, messages.Select(message => message.Text));
        Assert.Equal(new[] { "ToraPlayer", "Mid", "Late" }, messages.Select(message => message.Nickname));
        Assert.Equal(new[] { "k2", "k4", "k1" }, messages.Select(message => message.Key));
    }

    [Fact]
    public async Task PresenceCountsOnlyRecentEntriesAndRemovesItsOwn()
    {
        Server.ResetDatabase();
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // This sets up one entry 10 s old, one 60 s old and one with a non-numeric LastSeen. Only
        // the first is counted, plus this client once registered, making 2.
        await PutAsync("presence", $$"""
            { "recent": { "LastSeen": {{now - 10_000}} }, "stale": { "LastSeen": {{now - 60_000}} }, "broken": { "LastSeen": "x" } }
            """);
        var chat = new FirebaseChatService();

        await chat.RegisterPresenceAsync();
        Assert.Equal(2, await chat.GetOnlineCountAsync());

        await chat.RemovePresenceAsync();
        Assert.Equal(1, await chat.GetOnlineCountAsync());
        // Removing presence deletes only this client's entry; the stale and broken ones stay.
        Assert.Equal(3, Server.DatabaseNode("presence")!.AsObject().Count);
    }

    [Fact]
    public async Task AnErrorStatusThrows()
    {
        Server.ResetDatabase();
        Server.DatabaseStatus = 500;
        try
        {
            var chat = new FirebaseChatService();
            await Assert.ThrowsAsync<InvalidOperationException>(chat.LoadMessagesAsync);
            await Assert.ThrowsAsync<InvalidOperationException>(() => chat.SendMessageAsync("привет"));
            await Assert.ThrowsAsync<InvalidOperationException>(chat.UpdatePresenceAsync);
            await Assert.ThrowsAsync<InvalidOperationException>(chat.GetOnlineCountAsync);
        }
        finally
        {
            // The reset restores status 200 for the next test.
            Server.ResetDatabase();
        }
    }
}
