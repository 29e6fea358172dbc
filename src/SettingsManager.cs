/*
 * Loads and saves LauncherSettings as indented JSON in settings.json under the user's application
 * data folder. Load falls back to a fresh LauncherSettings when the file is missing, unreadable or
 * malformed. Save silently drops any failure, so callers never get an exception from either
 * method.
 */
using System.IO;
using System.Text.Json;

namespace MilaTix;

public static class SettingsManager
{
    private static readonly string AppDataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "DalveZo Launcher"
    );

    private static readonly string SettingsFile = Path.Combine(AppDataFolder, "settings.json");

    public static LauncherSettings Load()
    {
        try
        {
            if (File.Exists(SettingsFile))
            {
                var json = File.ReadAllText(SettingsFile);
                // A file holding the JSON literal null deserializes to null, which is replaced by
                // defaults here.
                return JsonSerializer.Deserialize<LauncherSettings>(json) ?? new LauncherSettings();
            }
        }
        catch
        {
            
        }
        
        return new LauncherSettings();
    }

    public static void Save(LauncherSettings settings)
    {
        try
        {
            // Creates the folder first, since WriteAllText throws when the directory does not
            // exist; nothing else here creates it.
            Directory.CreateDirectory(AppDataFolder);
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SettingsFile, json);
        }
        catch
        {
            
        }
    }
}
