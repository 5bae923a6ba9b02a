/*
 * Lists running processes that look like games and orders them for display. GetRunningGames walks
 * every process and drops itself, non-exe images and anything under the Windows folder. Score
 * gives each remaining exe points from its path and the files beside it, and a visible main window
 * adds one more. Survivors get a display name, memory use and an icon. The list comes back highest
 * score first, with larger working sets breaking ties.
 */
using System.Diagnostics;

namespace DLSSFrameGenEnabler_WinUI3.Services
{
    /// <summary>
    /// Running processes that look like games: an exe outside the system folders, scored by game
    /// traits (engine -Shipping name, a store's library folder, DLSS or engine files beside it).
    /// </summary>
    public static class ProcessDetector
    {
        public class GameProcessInfo
        {
            public string ExePath { get; set; } = "";
            public string ProcessName { get; set; } = "";
            public string GameName { get; set; } = "";
            public string WindowTitle { get; set; } = "";
            public long MemoryMB { get; set; }
            public string IconDataUrl { get; set; } = "";
        }

        /// <summary>
        /// Substrings matched against the lower-cased path. Any hit adds a single point, so a path
        /// holding both steamapps\common and games still scores only one.
        /// </summary>
        private static readonly string[] LibraryWords = [@"steamapps\common", "steamapps/common", "epic games", "gog games", "ubisoft game launcher", "games"];
        private static readonly string[] EngineFiles = ["UnityPlayer.dll", "nvngx_dlss.dll", "nvngx_dlssg.dll", "sl.interposer.dll", "amd_fidelityfx_dx12.dll"];

        public static List<GameProcessInfo> GetRunningGames()
        {
            var found = new List<(GameProcessInfo Info, int Score)>();
            int self = Process.GetCurrentProcess().Id;
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    if (p.Id == self) continue;
                    // MainModule throws for processes this one cannot open, such as elevated ones;
                    // the outer catch skips them.
                    string path = p.MainModule?.FileName ?? "";
                    if (!path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;
                    if (windows.Length > 0 && path.StartsWith(windows, StringComparison.OrdinalIgnoreCase)) continue;
                    int score = Score(path);
                    // Zero means no game trait at all, so the process is dropped before the
                    // window, name and icon work.
                    if (score <= 0) continue;
                    string title = "";
                    // A failure reading the window only leaves the title empty; the process is
                    // still kept.
                    try { if (p.MainWindowHandle != IntPtr.Zero) title = p.MainWindowTitle ?? ""; } catch { }
                    if (title.Length > 0) score++;
                    // Name order: the GameNameDatabase entry, else the window title, else
                    // EnglishFallback built from the path and its folder.
                    found.Add((new GameProcessInfo
                    {
                        ExePath = path,
                        ProcessName = p.ProcessName,
                        GameName = GameNameDatabase.GetGameName(path, Translator.IsEnglish)
                            ?? (title.Length > 0 ? title : GameNameDatabase.EnglishFallback("", path, Path.GetDirectoryName(path) ?? "")),
                        WindowTitle = title,
                        MemoryMB = p.WorkingSet64 / (1024 * 1024),
                        IconDataUrl = GetExeIconDataUrl(path)
                    }, score));
                }
                catch { }
                finally { p.Dispose(); }
            }
            return found.OrderByDescending(f => f.Score).ThenByDescending(f => f.Info.MemoryMB).Select(f => f.Info).ToList();
        }

        public static string GetExeIconDataUrl(string path) => IconExtractor.GetDataUrl(path, 0);

        private static int Score(string path)
        {
            int score = 0;
            string lower = path.ToLowerInvariant();
            string dir = Path.GetDirectoryName(path) ?? "";
            // Example: ...\steamapps\common\Foo\Foo\Binaries\Win64\Foo-Win64-Shipping.exe scores 3
            // for -shipping, 2 for binaries\win64 and 1 for the library word, 6 in all, plus 2 if
            // nvngx_dlss.dll sits beside it.
            if (Path.GetFileNameWithoutExtension(lower).EndsWith("-shipping")) score += 3;
            if (lower.Contains(@"binaries\win64") || lower.Contains("binaries/win64")) score += 2;
            if (LibraryWords.Any(w => lower.Contains(w))) score += 1;
            if (EngineFiles.Any(f => File.Exists(Path.Combine(dir, f)))) score += 2;
            return score;
        }
    }
}
