/*
 * Manages a proxy winmm.dll placed beside a game's exe, which ships in two builds, RTX20 and
 * RTX30, each in its own folder under the app directory. A game's copy is identified only by
 * comparing its SHA-256 with each shipped build. GetStatus can therefore tell a shipped build from
 * a foreign file of the same name. Deploy uses that status to back up a foreign file before
 * copying the build for the GPU series. Restore deletes a shipped copy and moves the backup back.
 */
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

        private const string ModDll = "winmm.dll";
        private const string BackupFolder = "SmoothMotionMod.bak";

        private static string PackageDll(string engine) => Path.Combine(PatchRoot, engine, ModDll);

        public static ModPackageInfo GetPackageInfo()
        {
            var p = new ModPackageInfo { Rtx20Path = PackageDll("RTX20"), Rtx30Path = PackageDll("RTX30") };
            // The assignment inside the condition records whether the file exists; size and hash
            // are read only when it does.
            if (p.Rtx20Ready = File.Exists(p.Rtx20Path)) { p.Rtx20Size = new FileInfo(p.Rtx20Path).Length; p.Rtx20Sha256 = HsfService.Sha256(p.Rtx20Path); }
            if (p.Rtx30Ready = File.Exists(p.Rtx30Path)) { p.Rtx30Size = new FileInfo(p.Rtx30Path).Length; p.Rtx30Sha256 = HsfService.Sha256(p.Rtx30Path); }
            p.Ready = p.Rtx20Ready && p.Rtx30Ready;
            p.AnyReady = p.Rtx20Ready || p.Rtx30Ready;
            // Lists only the missing paths; with the RTX30 file absent, the text ends with that
            // one path.
            p.Error = p.Ready ? "" : "Mod 补丁包缺少文件：" + string.Join(", ", new[] { p.Rtx20Ready ? "" : p.Rtx20Path, p.Rtx30Ready ? "" : p.Rtx30Path }.Where(x => x.Length > 0));
            return p;
        }

        /// <summary>The mod build for the GPU: RTX20 and RTX30 cards each have one; others need none.</summary>
        public static string EngineForGpu(string series) => series is "RTX20" or "RTX30" ? series : "";

        public static ModGameStatus GetStatus(string exePath, string series)
        {
            string dll = Path.Combine(Path.GetDirectoryName(exePath) ?? "", ModDll);
            var s = new ModGameStatus { DllPath = dll, ExpectedEngine = EngineForGpu(series) };
            if (File.Exists(dll))
            {
                string sha = HsfService.Sha256(dll);
                // A build counts only while its package file exists and its hash matches. RTX20 is
                // tried first.
                s.Engine = new[] { "RTX20", "RTX30" }.FirstOrDefault(e => File.Exists(PackageDll(e)) && HsfService.Sha256(PackageDll(e)) == sha) ?? "";
                s.Installed = s.Engine.Length > 0;
                // A winmm.dll that matches no shipped build is treated as someone else's file.
                s.Conflict = !s.Installed;
            }
            // Only an installed copy can be the wrong build. An RTX20 copy with series RTX30 is
            // wrong, and so is any installed copy when the series is empty or another family,
            // because the expected build is then empty.
            s.WrongEngine = s.Installed && s.Engine != s.ExpectedEngine;
            s.Message = s.Conflict ? "游戏目录已有其他 " + ModDll
                : s.WrongEngine ? "已部署 " + s.Engine + " Mod，与当前显卡（" + (series.Length > 0 ? series : "未知") + "）不符"
                : s.Installed ? "已部署 " + s.Engine + " Mod"
                : "未部署";
            return s;
        }

        /// <summary>Places the mod for the GPU's engine, backing up a game file it replaces.</summary>
        public static string Deploy(string exePath, string series)
        {
            string engine = EngineForGpu(series);
            if (engine.Length == 0) return "当前显卡不需要 RTX20/RTX30 Mod";
            if (!File.Exists(PackageDll(engine))) return "Mod 补丁包缺少文件：" + PackageDll(engine);
            var s = GetStatus(exePath, series);
            if (s.Conflict)
            {
                // Only a foreign file is backed up. An installed build is overwritten, so
                // redeploying leaves the saved original untouched.
                string backup = Path.Combine(Path.GetDirectoryName(s.DllPath)!, BackupFolder);
                Directory.CreateDirectory(backup);
                File.Copy(s.DllPath, Path.Combine(backup, ModDll), true);
            }
            File.Copy(PackageDll(engine), s.DllPath, true);
            return "已部署 " + engine + " Mod：" + s.DllPath;
        }

        /// <summary>Removes the mod and puts back the game file it replaced.</summary>
        public static string Restore(string exePath)
        {
            // The series does not matter here, only whether the file is a shipped build.
            var s = GetStatus(exePath, "");
            // A foreign winmm.dll is never removed.
            if (!s.Installed) return "没有部署 Mod，无需还原";
            File.Delete(s.DllPath);
            string backup = Path.Combine(Path.GetDirectoryName(s.DllPath)!, BackupFolder);
            if (File.Exists(Path.Combine(backup, ModDll)))
            {
                // Without a backup the folder is left with no winmm.dll, which was its state when
                // Deploy found none.
                File.Move(Path.Combine(backup, ModDll), s.DllPath);
                Directory.Delete(backup, true);
            }
            return "已还原 Mod：" + s.DllPath;
        }
    }
}
