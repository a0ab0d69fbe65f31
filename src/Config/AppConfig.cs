/*
 * Holds user settings (shortcut strings, port, variation and slider modes, startup and
 * update-check preferences) and persists them as indented JSON in config.json under AppPaths.Dir.
 * Load builds an instance from that file or falls back to property defaults, Save writes the
 * current values back, and ParseShortcut turns one of the shortcut strings into WPF modifier flags
 * plus a key.
 */
using System.IO;
using System.Windows.Input;
using System.Text.Json;

namespace PhotoshopSlider.Config;

public class AppConfig
{
    /// <summary>
    /// Resolved once when the type is first used, so Load and Save always read and write the same
    /// path.
    /// </summary>
    private static readonly string ConfigPath = Path.Combine(AppPaths.Dir, "config.json");

    public string OpacityShortcut { get; set; } = "Alt+A";
    public string FlowShortcut { get; set; } = "Alt+Z";
    public string LabShortcut { get; set; } = "Alt+B";
    public string WheelShortcut { get; set; } = "Alt+C";
    public string VariationShortcut { get; set; } = "Alt+V";
    public string VariationToggleShortcut { get; set; } = "Alt+X";
    public int Port { get; set; } = 8765;
    public string VariationMode { get; set; } = "LAB";
    public double[] VariationLab { get; set; } = new double[3];
    public double[] VariationHsb { get; set; } = new double[3];
    public double[] VariationRgb { get; set; } = new double[3];
    public bool StartWithStartup { get; set; } = false;
    public string SliderMode { get; set; } = "LAB";
    public string UpdateCheckFrequency { get; set; } = "weekly";
    public string LastUpdateCheckUtc { get; set; } = "";

    public static AppConfig Load()
    {
        // Any exception, such as an unreadable file or malformed JSON, is swallowed so startup
        // always gets a usable config with default values.
        try
        {
            if (File.Exists(ConfigPath))
            {
                var json = File.ReadAllText(ConfigPath);
                // Property names match case-insensitively. A file holding just "null" deserializes
                // to null and falls back to defaults. Properties absent from the file keep their
                // initializer values.
                return JsonSerializer.Deserialize<AppConfig>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                }) ?? new AppConfig();
            }
        }
        catch { }
        return new AppConfig();
    }

    public void Save()
    {
        // The directory is created first because File.WriteAllText fails when the folder does not
        // exist. Errors here are not caught and reach the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(ConfigPath, json);
    }

    public (ModifierKeys mods, Key key) ParseShortcut(string shortcut)
    {
        // Example: "Ctrl+Shift+K" splits into three parts and yields Control|Shift with Key.K. An
        // empty string gives (None, Key.None), and a null shortcut throws.
        var parts = shortcut.Split('+');
        var mods = ModifierKeys.None;
        var key = Key.None;

        foreach (var part in parts)
        {
            var p = part.Trim();
            switch (p.ToLower())
            {
                case "alt": mods |= ModifierKeys.Alt; break;
                case "ctrl":
                case "control": mods |= ModifierKeys.Control; break;
                case "shift": mods |= ModifierKeys.Shift; break;
                case "win":
                case "windows": mods |= ModifierKeys.Windows; break;
                default:
                    // Any part that is not a modifier name is tried as a Key name, ignoring case.
                    // Unrecognised parts are skipped, and if several parse, the last one wins.
                    if (Enum.TryParse<Key>(p, true, out var k))
                        key = k;
                    break;
            }
        }

        return (mods, key);
    }
}
