namespace DLSSFrameGenEnabler_WinUI3.Services
{
    /// <summary>
    /// Drives the external capture engine kept under CaptureRoot beside the exe: its configuration,
    /// start and stop for a window, commands, status and the list of capturable windows.
    /// </summary>
    public static class CaptureHostService
    {
        public static string CaptureRoot => Path.Combine(AppContext.BaseDirectory, "Capture");
        public static string LogFile => Path.Combine(CaptureRoot, "capture.log");
        public static bool IsRunning => false;
        public static IntPtr TargetWindow { get; private set; }

        public class CaptureConfig
        {
            public int FrameGenMode { get; set; } = 1;
            public int MfgCount { get; set; } = 2;
            public int UpscalerMode { get; set; }
            public int Upscale { get; set; }
            public int UpscaleLevel { get; set; } = 1;
            public int PresentMode { get; set; }
            public int Boost { get; set; }
            public bool VSync { get; set; }
            public int PresentDelay { get; set; }
            public int DepthSource { get; set; }
        }

        public class WindowInfo
        {
            public string Hwnd { get; set; } = "0";
            public int Pid { get; set; }
            public string ProcessName { get; set; } = "";
            public string Title { get; set; } = "";
            public string ExePath { get; set; } = "";
            public int Width { get; set; }
            public int Height { get; set; }
            public bool Minimized { get; set; }
        }

        public class Snapshot
        {
            public bool Running { get; set; }
            public bool OverlayHidden { get; set; }
            public bool EngineExists { get; set; }
            public string EngineVersion { get; set; } = "";
            public string EnginePath { get; set; } = "";
            public bool LicenseOk { get; set; }
            public bool SourceOk { get; set; }
            public int Pid { get; set; }
            public string WindowTitle { get; set; } = "";
            public bool StatusFresh { get; set; }
            public double RefreshHz { get; set; }
            public double CaptureFps { get; set; }
            public double PresentFps { get; set; }
            public double DxgiFps { get; set; }
            public double PresentMs { get; set; }
            public double WaitMs { get; set; }
            public int Interval { get; set; }
            public bool Focus { get; set; }
            public string CapHint { get; set; } = "";
            public double CapFps { get; set; }
            public string DepthState { get; set; } = "";
            public int DepthWidth { get; set; }
            public int DepthHeight { get; set; }
            public string LastError { get; set; } = "";
            public CaptureConfig Config { get; set; } = new();
            public List<WindowInfo> Windows { get; set; } = [];
        }

        public class Result
        {
            public bool Ok { get; set; }
            public string Message { get; set; } = "";
        }

        public static CaptureConfig ReadConfig() => new();

        public static Result ApplyConfig(CaptureConfig config) => new() { Message = "捕获引擎不存在" };

        public static Snapshot GetSnapshot(bool includeWindows) => new() { Config = ReadConfig() };

        public static Result Start(IntPtr hwnd, CaptureConfig config) => new() { Message = "捕获引擎不存在" };

        public static Result Stop() => new() { Ok = true, Message = "外置捕获未运行" };

        public static Result SendMenu() => new() { Message = "捕获未运行" };

        public static Result ToggleFocus() => new() { Message = "捕获未运行" };

        public static Result ToggleOverlay() => new() { Message = "捕获未运行" };

        public static void SyncMenuLanguage() { }
    }
}
