/*
 * Saves and loads the theme setting through UserSettingsStore. LocalApplicationData follows
 * XDG_DATA_HOME on Linux, so it is pointed at a temporary folder before the store first reads it,
 * which keeps the tests off the real user's settings.
 */
using Xunit;

namespace MusikdateienSyncer.Tests;

public sealed class UserSettingsStoreTests
{
    private static readonly string DataHome = Path.Combine(Path.GetTempPath(), "syncer-settings-" + Guid.NewGuid().ToString("N"));

    // The folder must exist: GetFolderPath answers with an empty string for one that does not.
    static UserSettingsStoreTests()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }

    [Fact]
    public void Load_ReturnsTheSavedDarkModeAndLightForAnUnreadableFile()
    {
        UserSettingsStore.Save(new UserSettings(true));
        Assert.True(UserSettingsStore.Load().DarkMode);

        File.WriteAllText(Path.Combine(DataHome, "Musikdateien-Syncer", "settings.json"), "{ not json");
        Assert.False(UserSettingsStore.Load().DarkMode);
        Directory.Delete(DataHome, true);
    }
}
