/*
 * Checks that AppConfig saves and reloads its settings: the shared instance starts at its
 * defaults, the test changes them and saves, and a separately loaded object must report the same
 * values.
 */
using ImageBanUploader.Services;

namespace ImageBanUploader.Tests;

public class AppConfigTests
{
    [Fact]
    public void Save_WritesTheValuesThatLoadReadsBack()
    {
        // The config lives in the user's application-data folder: point that at a folder of the test's own.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("imageban-config").FullName);

        var config = AppConfig.Instance;
        // These default checks rely on the freshly created, empty config folder above, where no
        // earlier saved settings exist.
        Assert.Null(config.SecretKey);
        Assert.True(config.HotkeyEnabled);
        Assert.Equal(("PrintScreen", 20, 20), (config.HotkeyKey, config.MyImagesPerPage, config.MyAlbumsPerPage));

        config.SecretKey = "key-1";
        config.HotkeyEnabled = false;
        config.HotkeyKey = "F9";
        config.HotkeyModifiers = "Control, Shift";
        config.MyImagesPerPage = 50;
        config.DefaultAlbumPrivacy = "secret";
        config.MyAlbumsWindowWidth = 1234;
        config.Save();

        var loaded = AppConfig.Load();
        // Load must return a new object, so the values compared below come back from the saved
        // settings and not from the same instance.
        Assert.NotSame(config, loaded);
        // Written as 1234d so that the width in the expected tuple has the same element type as
        // the window-width property.
        Assert.Equal(
            ("key-1", false, "F9", "Control, Shift", 50, "secret", 1234d),
            (loaded.SecretKey, loaded.HotkeyEnabled, loaded.HotkeyKey, loaded.HotkeyModifiers, loaded.MyImagesPerPage, loaded.DefaultAlbumPrivacy, loaded.MyAlbumsWindowWidth));
    }
}
