/*
 * Builds GameInfo entries from each store's install records: Steam app manifests across all
 * library folders, Epic manifest files, and GOG and Ubisoft registry keys. Every store path ends
 * in BuildGame. It drops folders that no longer exist or hold no usable exe, picks the exe, names
 * the game and flags whether DLSS files are present anywhere below the folder. The Check methods
 * only ask FilePatcher whether a complete patch record exists for the exe folder.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using DLSSFrameGenEnabler_WinUI3.Models;
using Microsoft.Win32;

namespace DLSSFrameGenEnabler_WinUI3.Services
{
    /// <summary>
    /// Finds installed games in the Steam, Epic, GOG and Ubisoft libraries, recognises a game's
    /// exe in a folder, and reads the patch state the installs leave.
    /// </summary>
    public static class GameScanner
    {
        /// <summary>Files that show a game ships DLSS or frame generation.</summary>
        private static readonly string[] FrameGenTraits = ["nvngx_dlss.dll", "nvngx_dlssg.dll", "sl.interposer.dll", "sl.dlss_g.dll", "nvngx_dlssd.dll"];
        /// <summary>
        /// Matched as lower-case substrings of the exe name, so setup.exe and GameSetup64.exe are
        /// both excluded.
        /// </summary>
        private static readonly string[] NotGameWords = ["launcher", "crash", "report", "setup", "install", "unins", "redist", "vc_redist", "dxsetup", "updater", "helper", "easyanticheat", "beservice", "prereq", "dotnet", "uploader"];

        /// <summary>
        /// Empty when the current user has no Steam key; callers treat empty as not installed.
        /// </summary>
        public static string SteamPath()
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            return key?.GetValue("SteamPath") as string ?? "";
        }

        public static List<GameInfo> ScanSteamGames()
        {
            var games = new List<GameInfo>();
            string steam = SteamPath();
            if (steam.Length == 0 || !Directory.Exists(steam)) return games;
            // The Steam folder itself is a library; the others come from libraryfolders.vdf.
            var libraries = new List<string> { steam };
            string vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
            // Each "path" value is taken by regex and has its doubled backslashes unescaped, so
            // D:\\SteamLibrary becomes D:\SteamLibrary.
            if (File.Exists(vdf))
                foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                    libraries.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
            // Distinct, ignoring case, keeps a library listed twice only once, for example when
            // the vdf also names the main folder.
            foreach (var lib in libraries.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string apps = Path.Combine(lib, "steamapps");
                if (!Directory.Exists(apps)) continue;
                foreach (var acf in Directory.GetFiles(apps, "appmanifest_*.acf"))
                {
                    var values = ReadVdfValues(File.ReadAllText(acf));
                    if (!values.TryGetValue("installdir", out var inst)) continue;
                    // Games are assumed to sit under steamapps\common\<installdir>; the manifest's
                    // name is the fallback display name.
                    var game = BuildGame(Path.Combine(apps, "common", inst), values.TryGetValue("name", out var n) ? n : inst);
                    if (game != null) games.Add(game);
                }
            }
            return games;
        }

        public static List<GameInfo> ScanEpicGames()
        {
            var games = new List<GameInfo>();
            string manifests = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic", "EpicGamesLauncher", "Data", "Manifests");
            if (!Directory.Exists(manifests)) return games;
            foreach (var item in Directory.GetFiles(manifests, "*.item"))
            {
                // A malformed manifest is skipped without stopping the scan.
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(item));
                    var root = doc.RootElement;
                    string dir = root.TryGetProperty("InstallLocation", out var l) ? l.GetString() ?? "" : "";
                    string name = root.TryGetProperty("DisplayName", out var d) ? d.GetString() ?? "" : "";
                    string exe = root.TryGetProperty("LaunchExecutable", out var x) ? x.GetString() ?? "" : "";
                    // LaunchExecutable is relative to InstallLocation. When it is empty or
                    // missing, BuildGame searches the folder.
                    var game = BuildGame(dir, name, exe.Length > 0 ? Path.Combine(dir, exe) : null);
                    if (game != null) games.Add(game);
                }
                catch { }
            }
            return games;
        }

        public static List<GameInfo> ScanGOGGames()
        {
            var games = new List<GameInfo>();
            // Read from HKLM under WOW6432Node; a missing key means no games.
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\GOG.com\Games");
            if (key == null) return games;
            foreach (var id in key.GetSubKeyNames())
            {
                using var g = key.OpenSubKey(id);
                // Missing values become empty strings, and BuildGame rejects an empty folder.
                string dir = g?.GetValue("path") as string ?? "";
                string exe = g?.GetValue("exe") as string ?? "";
                var game = BuildGame(dir, g?.GetValue("gameName") as string ?? "", exe.Length > 0 ? exe : null);
                if (game != null) games.Add(game);
            }
            return games;
        }

        public static List<GameInfo> ScanUbisoftGames()
        {
            var games = new List<GameInfo>();
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Ubisoft\Launcher\Installs");
            if (key == null) return games;
            foreach (var id in key.GetSubKeyNames())
            {
                using var g = key.OpenSubKey(id);
                // Trailing slashes are removed so Path.GetFileName returns the folder name, which
                // serves as the fallback title.
                string dir = (g?.GetValue("InstallDir") as string ?? "").TrimEnd('\\', '/');
                var game = BuildGame(dir, Path.GetFileName(dir));
                if (game != null) games.Add(game);
            }
            return games;
        }

        public static GameInfo? AddGameByDirectory(string dir)
        {
            // The folder's last segment names the game unless the name database knows the exe.
            return BuildGame(dir, Path.GetFileName((dir ?? "").TrimEnd('\\', '/')));
        }

        /// <summary>
        /// Builds the entry for one exe. The game folder is the one above an engine's
        /// Binaries\Win64 folder, else the exe's own.
        /// </summary>
        public static GameInfo? AddGameByExe(string exePath, bool requireFrameGen)
        {
            // Only existing .exe files are accepted.
            if (!File.Exists(exePath) || !exePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return null;
            string exeDir = Path.GetDirectoryName(Path.GetFullPath(exePath)) ?? "";
            string gameDir = exeDir;
            var binaries = Directory.GetParent(exeDir);
            // For example, Game\Binaries\Win64\Game-Win64-Shipping.exe gives gameDir Game. Only
            // the name Binaries is checked, not the folder below it.
            if (binaries != null && binaries.Name.Equals("Binaries", StringComparison.OrdinalIgnoreCase) && binaries.Parent?.Parent != null)
                gameDir = binaries.Parent.Parent.FullName;
            string name = GameNameDatabase.GetGameName(exePath, Translator.IsEnglish)
                ?? GameNameDatabase.EnglishFallback("", exePath, gameDir);
            // SupportsFrameGen scans the whole game folder, so DLSS files under Binaries count
            // too.
            return new GameInfo { Name = name, GamePath = gameDir, ExePath = Path.GetFullPath(exePath), SupportsFrameGen = HasFrameGenTraits(gameDir) };
        }

        /// <summary>
        /// Each check looks for a complete record for the exe folder; the DX9 check also needs the
        /// dlss5 record's Api to be dx9.
        /// </summary>
        public static bool CheckFrameGenEnabled(string gamePath, string exeDir) => FilePatcher.IsInstalled(exeDir, FilePatcher.FrameGenRecord, false);

        public static bool CheckDLSS5Enabled(string gamePath, string exeDir) => FilePatcher.IsInstalled(exeDir, FilePatcher.Dlss5Record, false);

        public static bool CheckDX9DLSS5Enabled(string gamePath, string exeDir) => FilePatcher.IsInstalled(exeDir, FilePatcher.Dlss5Record, true);

        /// <summary>
        /// Reads every "key" "value" line flatly, ignoring nesting. The first occurrence of a key
        /// wins, keys compare ignoring case, and doubled backslashes in values are unescaped.
        /// </summary>
        internal static Dictionary<string, string> ReadVdfValues(string text)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in Regex.Matches(text, "^\\s*\"([^\"]+)\"\\s+\"([^\"]*)\"", RegexOptions.Multiline))
                if (!values.ContainsKey(m.Groups[1].Value)) values[m.Groups[1].Value] = m.Groups[2].Value.Replace(@"\\", @"\");
            return values;
        }

        private static GameInfo? BuildGame(string dir, string name, string? exe = null)
        {
            // A blank or vanished folder gives null, so uninstalled entries drop out.
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return null;
            // An exe supplied by the store is used only if it exists; otherwise the folder is
            // searched.
            exe = exe != null && File.Exists(exe) ? exe : FindGameExe(dir);
            if (exe == null) return null;
            // The name database wins over the store's name, which wins over the exe's file name.
            return new GameInfo
            {
                Name = GameNameDatabase.GetGameName(exe, Translator.IsEnglish) ?? (name.Length > 0 ? name : Path.GetFileNameWithoutExtension(exe)),
                GamePath = dir,
                ExePath = exe,
                SupportsFrameGen = HasFrameGenTraits(dir)
            };
        }

        /// <summary>
        /// The game's exe in a folder: an engine's -Shipping exe when there is one, else the
        /// largest exe that is not a launcher, crash reporter, installer or the like.
        /// </summary>
        private static string? FindGameExe(string dir)
        {
            // Searches all subfolders; an unreadable folder gives no candidates.
            var exes = SafeFiles(dir, "*.exe")
                .Where(f => !NotGameWords.Any(w => Path.GetFileName(f).ToLowerInvariant().Contains(w)))
                .ToList();
            // For example, of Game.exe and Game-Win64-Shipping.exe the second is chosen. Without a
            // Shipping exe, the largest file wins, and null means the folder has no candidate.
            return exes.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).EndsWith("-Shipping", StringComparison.OrdinalIgnoreCase))
                ?? exes.OrderByDescending(f => new FileInfo(f).Length).FirstOrDefault();
        }

        internal static bool HasFrameGenTraits(string dir)
        {
            // A single trait file anywhere below the folder is enough; names compare ignoring
            // case.
            return SafeFiles(dir, "*.dll").Any(f => FrameGenTraits.Contains(Path.GetFileName(f), StringComparer.OrdinalIgnoreCase));
        }

        private static IEnumerable<string> SafeFiles(string dir, string pattern)
        {
            // Any error, such as a denied subfolder, makes the whole result empty rather than
            // partial.
            try { return Directory.GetFiles(dir, pattern, SearchOption.AllDirectories); }
            catch { return []; }
        }
    }
}
