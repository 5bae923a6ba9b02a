namespace DLSSFrameGenEnabler_WinUI3.Models
{
    /// <summary>
    /// One game in the list; games.json and games_webui_beta.json hold a JSON array of these.
    /// </summary>
    public class GameInfo
    {
        public string Name { get; set; } = "";
        public string GamePath { get; set; } = "";
        public string ExePath { get; set; } = "";
        public bool SupportsFrameGen { get; set; }
        public bool FrameGenEnabled { get; set; }
        public bool Dlss5Enabled { get; set; }
        public bool Dx9Dlss5Enabled { get; set; }
        public string GitcVersion { get; set; } = "";
        public string? FrameGenMode { get; set; }
        public string? Remark { get; set; }
        public string? Tags { get; set; }
        public string HsfInstallMode { get; set; } = "auto";
        public string GpuSeries { get; set; } = "";
    }
}
