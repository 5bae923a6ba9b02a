namespace DLSSFrameGenEnabler_WinUI3.Services
{
    /// <summary>
    /// Smooth Motion on the NVIDIA driver's per-application profiles, through nvapi64.dll.
    /// </summary>
    public static class SmoothMotionNvapi
    {
        public class ProbeResult
        {
            public bool Available { get; set; }
            public uint DriverVersion { get; set; }
            public string Branch { get; set; } = "";
            public bool SmoothMotionSupported { get; set; }
            public bool BaseEnabled { get; set; }
            public string? Error { get; set; }
        }

        public class GameRef
        {
            public GameRef(string exePath, string name) { ExePath = exePath; Name = name; }
            public string ExePath { get; }
            public string Name { get; }
        }

        public class GameState
        {
            public string ProfileName { get; set; } = "";
            public bool ProfileFound { get; set; }
            public bool Enabled { get; set; }
            public int ApiMask { get; set; } = 7;
            public string Error { get; set; } = "";
        }

        public class ApplyResult
        {
            public bool Success { get; set; }
            public bool Enabled { get; set; }
            public int ApiMask { get; set; }
            public string ProfileName { get; set; } = "";
            public string? Error { get; set; }
            public string? Warning { get; set; }
        }

        public static ProbeResult Probe() => new() { Error = "NVIDIA 驱动不可用" };

        public static List<GameState> ReadGames(List<GameRef> refs) => refs.Select(_ => new GameState { Error = "NVIDIA 驱动不可用" }).ToList();

        public static ApplyResult Apply(string exePath, string name, bool enabled, int apiMask) => new() { Enabled = enabled, ApiMask = apiMask, Error = "NVIDIA 驱动不可用" };

        public static ApplyResult Reset(string exePath, string name) => new() { Error = "NVIDIA 驱动不可用" };
    }
}
