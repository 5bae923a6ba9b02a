namespace DLSSFrameGenEnabler_WinUI3.Services
{
    /// <summary>Interface languages; SettingsService.Language stores the value as an int.</summary>
    public enum AppLanguage
    {
        Chinese = 0,
        English = 1
    }

    public static class Translator
    {
        public static AppLanguage CurrentLanguage { get; set; } = AppLanguage.Chinese;

        public static bool IsEnglish => CurrentLanguage == AppLanguage.English;
    }
}
