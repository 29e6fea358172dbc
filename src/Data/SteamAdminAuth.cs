namespace MilaTix.Data;

public static class SteamAdminAuth
{
    /// <summary>
    /// Reads the Steam ID from the game folder's emulator config off the UI thread and keeps it
    /// in UserSession.SteamId.
    /// </summary>
    public static async Task<string> RefreshSteamIdAsync()
    {
        var steamId = await Task.Run(MainWindow.ReadSteamIdFromGseConfig);
        UserSession.SteamId = steamId;
        return steamId;
    }
}
