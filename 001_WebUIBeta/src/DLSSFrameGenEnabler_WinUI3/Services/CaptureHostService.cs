/*
 * Runs an external capture engine as a child process and talks to it only through files in
 * CaptureRoot. config.ini holds the settings, commands.txt is a queue that this class appends one
 * command per line to, and status.json is what GetSnapshot parses back while the engine runs.
 * Start writes the config, empties the queue and deletes the old status before launching, so the
 * first status file that appears belongs to the new process. The single static _engine handle is
 * the only state that Start, Stop, IsRunning and the command helpers share, so only one engine is
 * tracked at a time. ListWindows enumerates top-level windows through user32 to offer capture
 * targets.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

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
        /// <summary>
        /// False before any Start and also once the engine has exited on its own. _engine is
        /// cleared only by Stop, so an exited process stays in the field until then.
        /// </summary>
        public static bool IsRunning => _engine != null && !_engine.HasExited;
        /// <summary>
        /// Set by Start to the handle it passes to the engine; Stop leaves it unchanged.
        /// </summary>
        public static IntPtr TargetWindow { get; private set; }

        /// <summary>
        /// The one engine process this class launched; null until Start and again after Stop.
        /// </summary>
        private static Process? _engine;
        private static string EnginePath => Path.Combine(CaptureRoot, "FrameGenCapture.exe");
        private static string ConfigPath => Path.Combine(CaptureRoot, "config.ini");
        private static string StatusPath => Path.Combine(CaptureRoot, "status.json");
        private static string CommandsPath => Path.Combine(CaptureRoot, "commands.txt");
        /// <summary>
        /// WriteConfig pairs these keys with its values array by index, so a new setting must be
        /// added to both in the same position.
        /// </summary>
        private static readonly string[] ConfigKeys = ["FrameGenMode", "MfgCount", "UpscalerMode", "Upscale", "UpscaleLevel", "PresentMode", "Boost", "VSync", "PresentDelay", "DepthSource"];

        /// <summary>
        /// Callback for EnumWindows; returning true continues the enumeration.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr param);
        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc proc, IntPtr param);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextW(IntPtr hwnd, StringBuilder text, int max);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hwnd, out Rect rect);

        /// <summary>
        /// Matches the Win32 RECT that GetWindowRect fills: four ints in left, top, right, bottom
        /// order.
        /// </summary>
        private struct Rect { public int Left, Top, Right, Bottom; }

        /// <summary>
        /// Settings stored in config.ini as integers. The initializers are the values ReadConfig
        /// falls back to when a key is missing or is not an integer.
        /// </summary>
        public class CaptureConfig
        {
            public int FrameGenMode { get; set; } = 1;
            public int MfgCount { get; set; } = 2;
            public int UpscalerMode { get; set; }
            public int Upscale { get; set; }
            public int UpscaleLevel { get; set; } = 1;
            public int PresentMode { get; set; }
            public int Boost { get; set; }
            /// <summary>
            /// Written to the ini as 1 or 0.
            /// </summary>
            public bool VSync { get; set; }
            public int PresentDelay { get; set; }
            public int DepthSource { get; set; }
        }

        public class WindowInfo
        {
            /// <summary>
            /// The handle as a decimal string of its 64-bit value, as ListWindows produces it.
            /// </summary>
            public string Hwnd { get; set; } = "0";
            public int Pid { get; set; }
            public string ProcessName { get; set; } = "";
            public string Title { get; set; } = "";
            public string ExePath { get; set; } = "";
            public int Width { get; set; }
            public int Height { get; set; }
            public bool Minimized { get; set; }
        }

        /// <summary>
        /// Everything GetSnapshot reports. The status fields keep their defaults unless the engine
        /// is running and status.json could be read.
        /// </summary>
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
            /// <summary>
            /// True when the status file's time stamp is at most two seconds old.
            /// </summary>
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

        /// <summary>
        /// Each field comes from its ini key when that value parses as an int, otherwise from a
        /// default CaptureConfig. For example, MfgCount=abc or a missing MfgCount gives 2. VSync is
        /// true for any non-zero integer.
        /// </summary>
        public static CaptureConfig ReadConfig()
        {
            var v = ReadIni();
            int I(string key, int fallback) => v.TryGetValue(key, out var x) && int.TryParse(x, out int n) ? n : fallback;
            var d = new CaptureConfig();
            return new CaptureConfig
            {
                FrameGenMode = I("FrameGenMode", d.FrameGenMode), MfgCount = I("MfgCount", d.MfgCount), UpscalerMode = I("UpscalerMode", d.UpscalerMode),
                Upscale = I("Upscale", d.Upscale), UpscaleLevel = I("UpscaleLevel", d.UpscaleLevel), PresentMode = I("PresentMode", d.PresentMode),
                Boost = I("Boost", d.Boost), VSync = I("VSync", d.VSync ? 1 : 0) != 0, PresentDelay = I("PresentDelay", d.PresentDelay), DepthSource = I("DepthSource", d.DepthSource)
            };
        }

        /// <summary>
        /// Always reports success; a failed write surfaces as an exception from WriteConfig.
        /// Passing null keeps the Language already in the file.
        /// </summary>
        public static Result ApplyConfig(CaptureConfig config)
        {
            WriteConfig(config, null);
            return new Result { Ok = true, Message = "捕获设置已保存" };
        }

        public static Snapshot GetSnapshot(bool includeWindows)
        {
            // Config is read from config.ini whether or not the engine runs.
            var s = new Snapshot { Running = IsRunning, EngineExists = File.Exists(EnginePath), EnginePath = EnginePath, Config = ReadConfig() };
            string version = Path.Combine(CaptureRoot, "version.txt");
            s.EngineVersion = File.Exists(version) ? File.ReadAllText(version).Trim() : "";
            // status.json is read only while this class's engine is alive, so a file left by an
            // earlier run is ignored.
            if (s.Running && File.Exists(StatusPath))
            {
                // A file caught mid-write can fail to read or parse. Those errors are swallowed,
                // and fields not yet assigned keep their defaults.
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(StatusPath));
                    var r = doc.RootElement;
                    // The helpers yield 0, false or an empty string when a key is absent or has
                    // the wrong JSON type, so a partial status still parses.
                    double D(string k) => r.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetDouble() : 0;
                    bool B(string k) => r.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.True;
                    string S(string k) => r.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
                    // time is read as Unix seconds. For example, time 1000 read at now 1002 is
                    // fresh, but read at 1003 it is not. A missing time gives 0, which is never
                    // fresh.
                    s.StatusFresh = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - (long)D("time") <= 2;
                    s.Pid = (int)D("pid");
                    s.WindowTitle = S("windowTitle");
                    s.SourceOk = B("sourceOk");
                    s.LicenseOk = B("licenseOk");
                    s.OverlayHidden = B("overlayHidden");
                    s.Focus = B("focus");
                    (s.RefreshHz, s.CaptureFps, s.PresentFps, s.DxgiFps, s.PresentMs, s.WaitMs) = (D("refreshHz"), D("captureFps"), D("presentFps"), D("dxgiFps"), D("presentMs"), D("waitMs"));
                    s.Interval = (int)D("interval");
                    (s.CapHint, s.CapFps, s.DepthState, s.DepthWidth, s.DepthHeight, s.LastError) = (S("capHint"), D("capFps"), S("depthState"), (int)D("depthWidth"), (int)D("depthHeight"), S("lastError"));
                }
                catch (Exception ex) when (ex is IOException or JsonException) { }
            }
            // Window enumeration runs only on request; ToggleOverlay polls with it off.
            if (includeWindows) s.Windows = ListWindows();
            return s;
        }

        /// <summary>Starts the engine for the window with the configuration, after stopping a running one.</summary>
        public static Result Start(IntPtr hwnd, CaptureConfig config)
        {
            // Checked first, so a missing engine is reported without touching a running one.
            if (!File.Exists(EnginePath)) return new Result { Message = "找不到捕获引擎：" + EnginePath };
            // Only one engine is tracked, so the old one is stopped before its handle is replaced.
            if (IsRunning) Stop();
            WriteConfig(config, null);
            // Emptying the queue keeps commands from a previous run, such as the stop that Stop
            // has just appended, from reaching the new engine.
            File.WriteAllText(CommandsPath, "");
            // With the old status removed, the file's appearance in the wait below signals that
            // the new engine is up.
            File.Delete(StatusPath);
            // The handle goes on the command line as a decimal 64-bit number after --hwnd, and
            // CaptureRoot is quoted after --dir and is also the working directory.
            _engine = Process.Start(new ProcessStartInfo(EnginePath, "--hwnd " + hwnd.ToInt64() + " --dir \"" + CaptureRoot + "\"") { UseShellExecute = false, WorkingDirectory = CaptureRoot });
            TargetWindow = hwnd;
            // Waits at most 40 × 50 ms = 2 s for status.json and stops early if the process exits.
            // If the engine is still alive when the wait ends, Start returns Ok without a status
            // file.
            for (int i = 0; i < 40 && IsRunning && !File.Exists(StatusPath); i++) Thread.Sleep(50);
            // Only an early exit counts as failure.
            if (!IsRunning) return new Result { Message = "捕获引擎启动后立即退出，请查看捕获日志" };
            return new Result { Ok = true, Message = "外置捕获已启动" };
        }

        public static Result Stop()
        {
            // Reported as success when nothing runs.
            if (!IsRunning) return new Result { Ok = true, Message = "外置捕获未运行" };
            // Asks the engine to quit through the command queue, waits up to 3 s, then kills the
            // process.
            Command("stop");
            if (!_engine!.WaitForExit(3000)) _engine.Kill();
            // Cleared after a clean exit or a Kill alike, so IsRunning turns false at once.
            _engine = null;
            return new Result { Ok = true, Message = "外置捕获已停止" };
        }

        /// <summary>
        /// Both return the NotRunning failure without writing a command when no engine runs.
        /// </summary>
        public static Result SendMenu() => IsRunning ? Command("menu", "已打开/关闭捕获菜单") : NotRunning();

        public static Result ToggleFocus() => IsRunning ? Command("focus", "已切换捕获焦点") : NotRunning();

        /// <summary>Sends the overlay command and reports the state the engine shows next.</summary>
        public static Result ToggleOverlay()
        {
            if (!IsRunning) return NotRunning();
            // The state before the command is the baseline. Success is reported only when a later
            // status shows a different OverlayHidden.
            bool before = GetSnapshot(false).OverlayHidden;
            Command("overlay");
            // Polls the status every 100 ms for up to 20 rounds, about 2 s, before giving up.
            for (int i = 0; i < 20; i++)
            {
                Thread.Sleep(100);
                bool now = GetSnapshot(false).OverlayHidden;
                if (now != before) return new Result { Ok = true, Message = now ? "覆盖层已隐藏" : "覆盖层已显示" };
            }
            return new Result { Message = "捕获引擎没有响应覆盖层命令" };
        }

        /// <summary>Keeps the engine's menu language in step with the interface language.</summary>
        public static void SyncMenuLanguage()
        {
            // en-US when the interface is English, zh-CN otherwise.
            string language = Translator.IsEnglish ? "en-US" : "zh-CN";
            // Returns early when the file already holds that language, so repeated calls neither
            // rewrite the ini nor send reload.
            if (ReadIni().TryGetValue("Language", out var current) && current == language) return;
            // The current settings are read back and written unchanged, with only Language
            // replaced.
            WriteConfig(ReadConfig(), language);
            // Only a running engine is told to reload. A later Start rewrites the file and keeps
            // this Language.
            if (IsRunning) Command("reload");
        }

        private static Result NotRunning() => new() { Message = "捕获未运行" };

        /// <summary>
        /// Appends rather than overwrites, so commands sent in quick succession queue in order. Ok
        /// means only that the line was written, not that the engine acted on it.
        /// </summary>
        private static Result Command(string command, string message = "")
        {
            File.AppendAllText(CommandsPath, command + "\n");
            return new Result { Ok = true, Message = message };
        }

        private static Dictionary<string, string> ReadIni() => SM86IniConfig.ReadKeys(ConfigPath);

        /// <summary>
        /// Rewrites config.ini from scratch as a single [Capture] section, so any key other than
        /// ConfigKeys and Language is dropped. With language null, the file's current Language is
        /// kept; otherwise it comes from the interface language.
        /// </summary>
        private static void WriteConfig(CaptureConfig c, string? language)
        {
            // Creates CaptureRoot so the first save works even before the folder exists.
            Directory.CreateDirectory(CaptureRoot);
            language ??= ReadIni().TryGetValue("Language", out var l) ? l : (Translator.IsEnglish ? "en-US" : "zh-CN");
            // Same order as ConfigKeys. VSync becomes 1 or 0, so every value except Language is an
            // integer.
            int[] values = [c.FrameGenMode, c.MfgCount, c.UpscalerMode, c.Upscale, c.UpscaleLevel, c.PresentMode, c.Boost, c.VSync ? 1 : 0, c.PresentDelay, c.DepthSource];
            var sb = new StringBuilder("[Capture]\n");
            // For example, MfgCount 3 becomes the line MfgCount=3.
            for (int i = 0; i < ConfigKeys.Length; i++) sb.Append(ConfigKeys[i]).Append('=').Append(values[i]).Append('\n');
            sb.Append("Language=").Append(language).Append('\n');
            File.WriteAllText(ConfigPath, sb.ToString());
        }

        /// <summary>Visible or minimized top-level windows of other processes that have a title, largest first.</summary>
        private static List<WindowInfo> ListWindows()
        {
            var list = new List<WindowInfo>();
            // Windows owned by this process are skipped.
            int self = Process.GetCurrentProcess().Id;
            try
            {
                // The callback always returns true, so enumeration covers every top-level window;
                // a skipped window just returns early.
                EnumWindows((hwnd, _) =>
                {
                    bool iconic = IsIconic(hwnd);
                    // A window qualifies if it is visible or minimized.
                    if (!IsWindowVisible(hwnd) && !iconic) return true;
                    // Titles are cut to at most 511 characters by the 512-character buffer.
                    var text = new StringBuilder(512);
                    GetWindowTextW(hwnd, text, text.Capacity);
                    GetWindowThreadProcessId(hwnd, out uint pid);
                    // Untitled windows, windows without an owning process and windows whose
                    // rectangle cannot be read are left out.
                    if (text.Length == 0 || pid == 0 || pid == self || !GetWindowRect(hwnd, out var r)) return true;
                    // Width and Height come from the outer rectangle. For example, Left 100 and
                    // Right 1380 give a Width of 1280.
                    var w = new WindowInfo { Hwnd = hwnd.ToInt64().ToString(), Pid = (int)pid, Title = text.ToString(), Width = r.Right - r.Left, Height = r.Bottom - r.Top, Minimized = iconic };
                    // Process name and path are best effort. If the process has exited or cannot
                    // be opened they stay empty, but the window is still listed.
                    try
                    {
                        using var p = Process.GetProcessById((int)pid);
                        w.ProcessName = p.ProcessName;
                        w.ExePath = p.MainModule?.FileName ?? "";
                    }
                    catch { }
                    list.Add(w);
                    return true;
                }, IntPtr.Zero);
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
            // The area is computed as long so large sizes cannot overflow int. For example,
            // 3840×2160 ranks above 1920×1080.
            return list.OrderByDescending(w => (long)w.Width * w.Height).ToList();
        }
    }
}
