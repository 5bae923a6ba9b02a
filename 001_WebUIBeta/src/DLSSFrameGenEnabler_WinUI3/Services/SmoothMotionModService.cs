namespace DLSSFrameGenEnabler_WinUI3.Services
{
    /// <summary>The RTX20 / RTX30 Smooth Motion mod packages under Patches beside the exe.</summary>
    public static class SmoothMotionModService
    {
        public static string PatchRoot => Path.Combine(AppContext.BaseDirectory, "Patches", "SmoothMotion");

        public class ModPackageInfo
        {
            public bool Ready { get; set; }
            public bool AnyReady { get; set; }
            public bool Rtx20Ready { get; set; }
            public bool Rtx30Ready { get; set; }
            public long Rtx20Size { get; set; }
            public long Rtx30Size { get; set; }
            public string Rtx20Sha256 { get; set; } = "";
            public string Rtx30Sha256 { get; set; } = "";
            public string Rtx20Path { get; set; } = "";
            public string Rtx30Path { get; set; } = "";
            public string Error { get; set; } = "";
        }

        public class ModGameStatus
        {
            public bool Installed { get; set; }
            public bool Conflict { get; set; }
            public bool WrongEngine { get; set; }
            public string Engine { get; set; } = "";
            public string ExpectedEngine { get; set; } = "";
            public string Message { get; set; } = "";
            public string DllPath { get; set; } = "";
        }

        public static ModPackageInfo GetPackageInfo() => new() { Error = "补丁包缺失" };

        public static string EngineForGpu(string series) => series is "RTX20" or "RTX30" ? series : "";

        public static ModGameStatus GetStatus(string exePath, string series) => new() { ExpectedEngine = EngineForGpu(series) };

        public static string Deploy(string exePath, string series) => "补丁包缺失";

        public static string Restore(string exePath) => "没有需要还原的 Mod";
    }
}
