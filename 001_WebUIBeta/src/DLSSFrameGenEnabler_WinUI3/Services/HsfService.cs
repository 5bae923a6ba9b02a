using DLSSFrameGenEnabler_WinUI3.Models;

namespace DLSSFrameGenEnabler_WinUI3.Services
{
    /// <summary>
    /// The HSF add-on for ReShade: package files under Patches/HSF beside the exe, and each game's
    /// install state.
    /// </summary>
    public static class HsfService
    {
        public static string PatchRoot => Path.Combine(AppContext.BaseDirectory, "Patches", "HSF");

        public class PackageInfo
        {
            public bool Ready { get; set; }
            public string Version { get; set; } = "";
            public string Error { get; set; } = "";
            public bool Addon64Ready { get; set; }
            public bool Addon32Ready { get; set; }
            public long Addon64Size { get; set; }
            public long Addon32Size { get; set; }
            public string Addon64Sha256 { get; set; } = "";
            public string Addon32Sha256 { get; set; } = "";
            public bool OriginalAddon64Ready { get; set; }
            public bool OriginalAddon32Ready { get; set; }
            public long OriginalAddon64Size { get; set; }
            public long OriginalAddon32Size { get; set; }
            public string OriginalAddon64Sha256 { get; set; } = "";
            public string OriginalAddon32Sha256 { get; set; } = "";
            public bool ReShade64Ready { get; set; }
            public bool ReShade32Ready { get; set; }
            public bool MfgUnlockerReady { get; set; }
            public long MfgUnlockerSize { get; set; }
            public string MfgUnlockerVersion { get; set; } = "";
        }

        public class GameStatus
        {
            public string ExePath { get; set; } = "";
            public bool Installed { get; set; }
            public bool Partial { get; set; }
            public bool Conflict { get; set; }
            public bool CanInstall { get; set; }
            public string Arch { get; set; } = "";
            public string Api { get; set; } = "";
            public string InstallDir { get; set; } = "";
            public string InstallMode { get; set; } = "auto";
            public bool IsSourceEngine { get; set; }
            public bool ReShadePresent { get; set; }
            public bool ReShadeReady { get; set; }
            public string ReShadeProxy { get; set; } = "";
            public string ReShadeVersion { get; set; } = "";
            public string ReShadeKind { get; set; } = "";
            public string Message { get; set; } = "";
            public string HsfVersion { get; set; } = "";
            public string InstalledLanguage { get; set; } = "";
            public string DesiredLanguage { get; set; } = "";
            public bool LanguageMismatch { get; set; }
            public bool LaunchPadInstalled { get; set; }
            public bool LumeniteDetected { get; set; }
            public string FlowSourceName { get; set; } = "";
            public bool MfgUnlockerInstalled { get; set; }
            public bool CanInstallLaunchPad { get; set; }
            public bool CanInstallMfgUnlocker { get; set; }
        }

        public class InstallResult
        {
            public bool Success { get; set; }
            public string Message { get; set; } = "";
            public string Error { get; set; } = "";
        }

        public class LaunchPadProgress
        {
            public long DownloadedBytes { get; set; }
            public long TotalBytes { get; set; }
        }

        /// <summary>0 follows the interface language, 1 is zh-CN, 2 is en-US.</summary>
        public static int GetMenuLanguageMode() => Math.Clamp(SettingsService.Instance.HsfMenuLanguage, 0, 2);

        public static string DesiredMenuLanguage => UseEnglishMenu() ? "en-US" : "zh-CN";

        public static bool UseEnglishMenu() => GetMenuLanguageMode() switch { 1 => false, 2 => true, _ => Translator.IsEnglish };

        public static PackageInfo GetPackageInfo() => new() { Error = "HSF 补丁包缺失：" + PatchRoot };

        public static GameStatus GetStatus(string exePath, GameInfo game) => new() { ExePath = exePath, DesiredLanguage = DesiredMenuLanguage, InstallMode = game.HsfInstallMode };

        public static InstallResult Install(GameInfo game) => new() { Error = "HSF 补丁包缺失" };

        public static InstallResult Restore(GameInfo game) => new() { Error = "没有找到 HSF 安装记录" };

        public static InstallResult InstallMfgUnlocker(GameInfo game) => new() { Error = "HSF 补丁包缺失" };

        public static Task<InstallResult> InstallLaunchPadAsync(GameInfo game, IProgress<LaunchPadProgress> progress, CancellationToken token) => Task.FromResult(new InstallResult { Error = "HSF 补丁包缺失" });
    }
}
