/*
 * Holds the user settings as one lazily loaded shared object serialized to JSON. The first read of
 * Instance calls Load, which builds the object from the settings file or uses defaults when the
 * file is missing or unreadable. Save writes every public property back. Failures either way are
 * appended to save_debug.log instead of being thrown.
 */
using System.Text;
using System.Text.Json;

namespace DLSSFrameGenEnabler_WinUI3.Services
{
    /// <summary>
    /// User settings, kept as JSON in %APPDATA%/DLSSFrameGenEnabler/settings.json.
    /// </summary>
    public class SettingsService
    {
        private static SettingsService? _instance;

        public static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DLSSFrameGenEnabler");
        public static string SettingsPath => Path.Combine(DataDir, "settings.json");
        /// <summary>
        /// Loaded once on first use. Later changes live only in this object until Save is called.
        /// </summary>
        public static SettingsService Instance => _instance ??= Load();

        public bool DarkMode { get; set; }
        public bool EnableAnimation { get; set; } = true;
        public int BackdropType { get; set; }
        public int Language { get; set; }
        public int FontSize { get; set; }
        public int HsfMenuLanguage { get; set; }
        public bool ShowStartupDialog { get; set; } = true;
        public bool ShowBetaFeedback { get; set; } = true;
        public bool RememberGames { get; set; } = true;
        public bool AutoCheckUpdate { get; set; } = true;
        public string SelectedGpuName { get; set; } = "";
        public string CustomWallpaperPath { get; set; } = "";
        public string SkipUpdateVersion { get; set; } = "";
        public string? InstallRoot { get; set; }
        public string GithubUrl { get; set; } = "https://github.com/ALNOREX/DLSS-FrameGen-Enabler-and-DLSS5";
        public string UpdateCheckUrl { get; set; } = "https://raw.githubusercontent.com/ALNOREX/DLSS-FrameGen-Enabler-and-DLSS5/main/version.json";

        private static SettingsService Load()
        {
            try
            {
                // Keys absent from the JSON keep the initializers below, so an older file still
                // yields defaults for newer settings. A JSON null document also falls back to
                // defaults.
                if (File.Exists(SettingsPath))
                    return JsonSerializer.Deserialize<SettingsService>(File.ReadAllText(SettingsPath)) ?? new SettingsService();
            }
            catch (Exception ex)
            {
                WriteSaveDebug("读取设置失败：" + ex.Message);
            }
            return new SettingsService();
        }

        public void Save()
        {
            try
            {
                // The folder may not exist yet on the first save.
                Directory.CreateDirectory(DataDir);
                File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                WriteSaveDebug("保存设置失败：" + ex.Message);
            }
        }

        public static void WriteSaveDebug(string message)
        {
            try
            {
                Directory.CreateDirectory(DataDir);
                // One timestamped line per entry. Any failure here is swallowed, so Load and Save
                // never throw because of logging.
                File.AppendAllText(Path.Combine(DataDir, "save_debug.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\n", new UTF8Encoding(false));
            }
            catch { }
        }
    }
}
