namespace MilaTix.Tests;

[Collection("Launcher")]
public sealed class SettingsManagerTests
{
    /// <summary>
    /// ApplicationData points into the per-run temp folder set up by FakeServer.
    /// </summary>
    private static string SettingsFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalveZo Launcher", "settings.json");

    [Fact]
    public void SavedSettingsLoadBack()
    {
        var settings = new LauncherSettings
        {
            RememberMe = true,
            GamePath = "/games/dayz",
            Nickname = "Player_1",
            AccentColor = "#112233",
            IntroSoundEnabled = false,
            ClickSoundVolume = 0.25,
            WindowScale = 1.2,
            Language = "uk"
        };

        SettingsManager.Save(settings);

        Assert.Equivalent(settings, SettingsManager.Load());
    }

    /// <summary>
    /// Both truncated JSON and a literal null must fall back to a default LauncherSettings.
    /// </summary>
    [Theory]
    [InlineData("{ \"Nickname\": ")]
    [InlineData("null")]
    public void AMalformedOrNullFileGivesTheDefaults(string content)
    {
        // The folder may not exist yet if no save has run in this process.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        File.WriteAllText(SettingsFile, content);

        Assert.Equivalent(new LauncherSettings(), SettingsManager.Load());
    }
}

[Collection("Launcher")]
public sealed class LoggerTests
{
    [Fact]
    public void SecretsAndPersonalDataAreMaskedInTheLog()
    {
        // A unique marker finds this test's line in a log file shared with other tests.
        var marker = Guid.NewGuid().ToString("N");

        Logger.Write($"{marker} password=hunter2, refresh_token=rt-secret; OTT_ABC123 steamid=76561198000000001 " +
                     @"mail player@example.com host 10.20.30.40 path C:\Users\Ivan\Desktop");

        var line = File.ReadLines(Logger.LogFilePath).Last(text => text.Contains(marker));
        foreach (var secret in new[] { "hunter2", "rt-secret", "ABC123", "76561198000000001", "player@example.com", "10.20.30.40", "Ivan" })
            Assert.DoesNotContain(secret, line);
        // The key name is kept and only its value is replaced.
        Assert.Contains("password=[скрыто]", line);
        Assert.Contains("[email скрыт]", line);
        Assert.Contains("[адрес скрыт]", line);
        Assert.Contains(@"C:\Users\[скрыто]", line);
    }
}

[Collection("Launcher")]
public sealed class HwidManagerTests
{
    [Fact]
    public void TheMachineIdIs64LowercaseHexCharactersAndStable()
    {
        var hwid = HwidManager.GetMachineHwid();

        Assert.Matches("^[0-9a-f]{64}$", hwid);
        // The id must not change between calls, since the server sees it as X-Hwid.
        Assert.Equal(hwid, HwidManager.GetMachineHwid());
    }
}
