/*
 * Persists the dark-mode preference as JSON in the user's local application data folder. Load
 * falls back to light mode when the file is missing, holds JSON null, or cannot be read or parsed.
 * Save creates the folder first and drops any error.
 */
using System.IO;
using System.Text.Json;

namespace MusikdateienSyncer;

/// <summary>
/// Serialized with its property name, DarkMode, as the JSON key.
/// </summary>
internal sealed record UserSettings(bool DarkMode);

internal static class UserSettingsStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Musikdateien-Syncer", "settings.json");

    public static UserSettings Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(FilePath)) ?? new UserSettings(false)
                : new UserSettings(false);
        }
        catch
        {
            return new UserSettings(false);
        }
    }

    public static void Save(UserSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // The setting is optional; never interrupt the user for a preferences write error.
        }
    }
}
