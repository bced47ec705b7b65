/*
 * Keeps user settings in one lazily created shared instance: the first read of Instance loads the
 * JSON file, later changes live in memory, and Save writes the whole object back. Initializer
 * values serve as defaults both without a file and for properties missing from it.
 */
using System.IO;
using Newtonsoft.Json;

namespace ImageBanUploader.Services;

/// <summary>Настройки пользователя: %AppData%\ImageBanUploader\config.json; без файла — значения по умолчанию.</summary>
public class AppConfig
{
    private static readonly string ConfigPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ImageBanUploader", "config.json");

    private static AppConfig? _instance;

    public static AppConfig Instance => _instance ??= Load();

    public string? SecretKey { get; set; }
    public bool StartupDefaultApplied { get; set; }
    public string? DefaultAlbumPrivacy { get; set; }
    public bool HotkeyEnabled { get; set; } = true;
    public string HotkeyKey { get; set; } = "PrintScreen";
    public string HotkeyModifiers { get; set; } = "None";
    public int MyImagesPerPage { get; set; } = 20;
    public int MyAlbumsPerPage { get; set; } = 20;
    public double MyImagesWindowWidth { get; set; } = 1000;
    public double MyImagesWindowHeight { get; set; } = 700;
    public double MyAlbumsWindowWidth { get; set; } = 900;
    public double MyAlbumsWindowHeight { get; set; } = 650;

    internal static AppConfig Load()
    {
        if (!File.Exists(ConfigPath))
            return new AppConfig();
        // Content that deserializes to null falls back to defaults; malformed JSON throws from
        // here.
        return JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(ConfigPath)) ?? new AppConfig();
    }

    public void Save()
    {
        // The folder is created first because WriteAllText does not create missing directories.
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(this, Formatting.Indented));
    }
}
