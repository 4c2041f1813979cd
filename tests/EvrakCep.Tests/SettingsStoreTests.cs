/*
 * Checks SettingsStore's round trips of settings and of the cloud session, its fallback to
 * defaults on a broken settings file, and the one-time copy of settings from a legacy GiderCep
 * folder. Each test gets a fresh LocalApplicationData and reads through a new SettingsStore, so
 * the values must come from disk.
 */
namespace BrinoTra.Windows.Tests;

public sealed class SettingsStoreTests
{
    [Fact]
    public void SettingsAreSavedAndLoadedBack()
    {
        TestFolders.NewLocalApplicationData();
        var checkedAt = DateTimeOffset.UtcNow;
        new SettingsStore().SaveSettings(new AppSettings
        {
            TargetFolder = "/muhasebe/gider",
            HasConfirmedTargetFolder = true,
            StartupChoiceInitialized = true,
            LastUpdateCheck = checkedAt
        });

        var loaded = new SettingsStore().LoadSettings();

        Assert.Equal("/muhasebe/gider", loaded.TargetFolder);
        Assert.True(loaded.HasConfirmedTargetFolder);
        Assert.True(loaded.StartupChoiceInitialized);
        Assert.Equal(checkedAt, loaded.LastUpdateCheck);
    }

    [Fact]
    public void BrokenSettingsLoadDefaults()
    {
        var data = TestFolders.NewLocalApplicationData();
        Directory.CreateDirectory(Path.Combine(data, "EvrakCep"));
        // Truncated JSON must not throw; LoadSettings returns defaults, an empty target folder and
        // no confirmation.
        File.WriteAllText(Path.Combine(data, "EvrakCep", "settings.json"), "{ \"targetFolder\": ");

        var loaded = new SettingsStore().LoadSettings();

        Assert.Equal("", loaded.TargetFolder);
        Assert.False(loaded.HasConfirmedTargetFolder);
    }

    [Fact]
    public void GiderCepSettingsAreMigratedOnlyIntoANewFolder()
    {
        var data = TestFolders.NewLocalApplicationData();
        var legacy = Directory.CreateDirectory(Path.Combine(data, "GiderCep")).FullName;
        File.WriteAllText(Path.Combine(legacy, "settings.json"), "{ \"targetFolder\": \"/eski\" }");

        // With no EvrakCep folder yet, the first load takes the legacy file's target folder.
        Assert.Equal("/eski", new SettingsStore().LoadSettings().TargetFolder);

        File.WriteAllText(Path.Combine(legacy, "settings.json"), "{ \"targetFolder\": \"/daha-eski\" }");
        // Once migrated, later changes to the legacy file are ignored, because the EvrakCep folder
        // now exists.
        Assert.Equal("/eski", new SettingsStore().LoadSettings().TargetFolder);
    }

    [Fact]
    public void SessionIsSavedAndLoadedBack()
    {
        TestFolders.NewLocalApplicationData();
        var store = new SettingsStore();
        // A store with no saved session answers null rather than throwing.
        Assert.Null(store.LoadSession());

        var expiresAt = DateTimeOffset.UtcNow.AddHours(1);
        store.SaveSession(new CloudSession { AccessToken = "erisim", RefreshToken = "yenileme", UserId = "kullanici", ExpiresAt = expiresAt });
        var loaded = new SettingsStore().LoadSession()!;

        // Comparing one tuple checks all four session fields in a single assertion.
        Assert.Equal(("erisim", "yenileme", "kullanici", expiresAt), (loaded.AccessToken, loaded.RefreshToken, loaded.UserId, loaded.ExpiresAt));
    }
}
