/*
 * Tests AppConfig persistence and the move from the legacy folder, using files in AppPaths.Dir
 * itself rather than a temporary folder. Save followed by Load must give back every value,
 * including an empty shortcut. A file that isn't JSON loads the defaults, port 8765 and opacity
 * shortcut Alt+A, and a file naming only the port keeps that port.
 */
using PhotoshopSlider.Config;

namespace PhotoshopSlider.Tests;

public class ConfigTests
{
    /// <summary>
    /// The corrupt-file test writes here and expects Load to read it, so this must stay the path
    /// AppConfig uses.
    /// </summary>
    private static readonly string ConfigFile = Path.Combine(AppPaths.Dir, "config.json");

    [Fact]
    public void SavedConfigLoadsBack()
    {
        var config = new AppConfig { Port = 9001, FlowShortcut = "", VariationMode = "HSB", VariationHsb = new[] { 10.0, 20, 30 } };
        config.Save();
        var loaded = AppConfig.Load();
        Assert.Equal(9001, loaded.Port);
        Assert.Equal("", loaded.FlowShortcut);
        Assert.Equal("HSB", loaded.VariationMode);
        Assert.Equal(new[] { 10.0, 20, 30 }, loaded.VariationHsb);
    }

    [Fact]
    public void CorruptOrHandEditedFilesLoad()
    {
        Directory.CreateDirectory(AppPaths.Dir);
        File.WriteAllText(ConfigFile, "{ not json");
        Assert.Equal(8765, AppConfig.Load().Port);
        Assert.Equal("Alt+A", AppConfig.Load().OpacityShortcut);

        File.WriteAllText(ConfigFile, "{ \"port\": 1234 }");
        Assert.Equal(1234, AppConfig.Load().Port);
    }

    [Fact]
    public void LegacyFolderMovesOrMergesIntoTheNewOne()
    {
        // The legacy folder is a sibling of AppPaths.Dir named PainterHUD. Deleting the new folder
        // first makes the first migration a plain move that removes the legacy folder.
        var legacy = Path.Combine(Path.GetDirectoryName(AppPaths.Dir)!, "PainterHUD");
        if (Directory.Exists(AppPaths.Dir)) Directory.Delete(AppPaths.Dir, true);
        Directory.CreateDirectory(legacy);
        File.WriteAllText(Path.Combine(legacy, "config.json"), "old");
        AppPaths.MigrateLegacyDir();
        Assert.False(Directory.Exists(legacy));
        Assert.Equal("old", File.ReadAllText(Path.Combine(AppPaths.Dir, "config.json")));

        // This second run finds the new folder already present and merges into it. The existing
        // config.json "old" wins over the legacy "older", while license.dat, found only in the
        // legacy folder, is carried over.
        Directory.CreateDirectory(legacy);
        File.WriteAllText(Path.Combine(legacy, "config.json"), "older");
        File.WriteAllText(Path.Combine(legacy, "license.dat"), "lease");
        AppPaths.MigrateLegacyDir();
        Assert.Equal("old", File.ReadAllText(Path.Combine(AppPaths.Dir, "config.json")));
        Assert.Equal("lease", File.ReadAllText(Path.Combine(AppPaths.Dir, "license.dat")));
    }
}
