namespace MilaTix.Tests;

[Collection("Launcher")]
public sealed class UpdateManagerTests
{
    private static FakeServer Server => FakeServer.Instance;

    private static void ServeVersion(string version, string file)
    {
        // The file exists so that the HEAD probe of the download URL gets 200.
        Server.Files["launcher.exe"] = [1, 2, 3];
        Server.Api = (_, path, _) => path == "/api/launcher/version"
            ? (200, $"{{\"version\":\"{version}\",\"downloadUrl\":\"{Server.BaseUrl}/files/{file}\"}}")
            : (404, "{}");
    }

    [Fact]
    public async Task ANewerVersionWhoseDownloadAnswersGivesTheUpdate()
    {
        ServeVersion("999.0.0", "launcher.exe");
        Server.Requests.Clear();

        var update = await UpdateManager.CheckForUpdateAsync();

        Assert.NotNull(update);
        Assert.Equal("999.0.0", update.Version);
        Assert.Equal($"{Server.BaseUrl}/files/launcher.exe", update.DownloadUrl);
        // The update is offered only after a HEAD request to its download URL.
        Assert.Contains(Server.Requests, request => request.Method == "HEAD" && request.Path == "/files/launcher.exe");
    }

    /// <summary>
    /// Each case must give no update: an older version, a download that answers 404, or an empty
    /// version field.
    /// </summary>
    [Theory]
    [InlineData("0.0.1", "launcher.exe")]
    [InlineData("999.0.0", "missing.exe")]
    [InlineData("", "launcher.exe")]
    public async Task NoUpdateForAnOlderVersionAMissingDownloadOrAnEmptyField(string version, string file)
    {
        ServeVersion(version, file);
        Assert.Null(await UpdateManager.CheckForUpdateAsync());
    }
}
