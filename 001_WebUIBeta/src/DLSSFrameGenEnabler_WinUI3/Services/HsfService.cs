/*
 * Installs the HSF add-on package from Patches/HSF into a game folder and tracks that install.
 * GetStatus is the hub: it picks the install directory, reads the exe's architecture and graphics
 * API, looks for a ReShade proxy DLL and the install record, and derives every flag the UI and the
 * install methods use. Install and Restore both start from GetStatus, so they agree on the
 * directory. Install writes HSF/hsf-install.json, which Restore later reads to undo it. The
 * MFG-Unlocker copy and the LaunchPad download both require a complete existing install.
 */
using DLSSFrameGenEnabler_WinUI3.Models;

namespace DLSSFrameGenEnabler_WinUI3.Services
{
    /// <summary>
    /// The HSF add-on for ReShade: package files under Patches/HSF beside the exe, and each game's
    /// install state.
    /// </summary>
    public static class HsfService
    {
        /// <summary>
        /// This resolves against AppContext.BaseDirectory, so it follows the exe's folder rather
        /// than the current directory.
        /// </summary>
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

        /// <summary>
        /// Install writes this string into HSF.ini, and GetStatus compares the value read back with
        /// it to set LanguageMismatch.
        /// </summary>
        public static string DesiredMenuLanguage => UseEnglishMenu() ? "en-US" : "zh-CN";

        /// <summary>
        /// The mode is clamped first, so a stored 5 acts as 2 (English) and -1 acts as 0 (follow
        /// the interface).
        /// </summary>
        public static bool UseEnglishMenu() => GetMenuLanguageMode() switch { 1 => false, 2 => true, _ => Translator.IsEnglish };

        private const string LaunchPadApi = "https://api.github.com/repos/martymcmodding/iMMERSE/releases/latest";
        /// <summary>
        /// Order matters: when there is no record, GetStatus takes the first of these whose file
        /// looks like ReShade.
        /// </summary>
        private static readonly string[] ProxyNames = ["dxgi.dll", "d3d9.dll", "d3d11.dll", "d3d12.dll", "opengl32.dll", "dinput8.dll"];

        /// <summary>What an install placed, kept in the HSF folder of the install directory.</summary>
        public class InstallRecord
        {
            /// <summary>
            /// The file name the ReShade DLL was placed under, relative to the install directory.
            /// </summary>
            public string Proxy { get; set; } = "";
            /// <summary>
            /// Full target paths that did not exist before the install; Restore deletes them.
            /// </summary>
            public List<string> Added { get; set; } = [];
            /// <summary>
            /// Full paths that existed before and were overwritten. Their originals sit in
            /// HSF/backup under the same file name.
            /// </summary>
            public List<string> Replaced { get; set; } = [];
        }

        /// <summary>
        /// The package folder is checked again on every call, and each add-on is hashed with
        /// SHA-256, so every GetStatus call reads those files in full. Only the two add-ons and the
        /// two ReShade DLLs decide Ready; the original add-ons and MFG-Unlocker are reported but
        /// optional.
        /// </summary>
        public static PackageInfo GetPackageInfo()
        {
            var p = new PackageInfo();
            (bool, long, string) File3(string name)
            {
                string f = Path.Combine(PatchRoot, name);
                // Returns (exists, byte length, lowercase hex hash), or (false, 0, "") when the
                // file is missing.
                return File.Exists(f) ? (true, new FileInfo(f).Length, Sha256(f)) : (false, 0, "");
            }
            (p.Addon64Ready, p.Addon64Size, p.Addon64Sha256) = File3("HSF.addon64");
            (p.Addon32Ready, p.Addon32Size, p.Addon32Sha256) = File3("HSF.addon32");
            (p.OriginalAddon64Ready, p.OriginalAddon64Size, p.OriginalAddon64Sha256) = File3(Path.Combine("original", "HSF.addon64"));
            (p.OriginalAddon32Ready, p.OriginalAddon32Size, p.OriginalAddon32Sha256) = File3(Path.Combine("original", "HSF.addon32"));
            p.ReShade64Ready = File.Exists(Path.Combine(PatchRoot, "ReShade64.dll"));
            p.ReShade32Ready = File.Exists(Path.Combine(PatchRoot, "ReShade32.dll"));
            (p.MfgUnlockerReady, p.MfgUnlockerSize, _) = File3(Path.Combine("MFG-Unlocker", "MFG-Unlocker.dll"));
            p.MfgUnlockerVersion = ReadText(Path.Combine(PatchRoot, "MFG-Unlocker", "version.txt"));
            p.Version = ReadText(Path.Combine(PatchRoot, "version.txt"));
            var missing = new List<string>();
            if (!p.Addon64Ready) missing.Add("HSF.addon64");
            if (!p.Addon32Ready) missing.Add("HSF.addon32");
            if (!p.ReShade64Ready) missing.Add("ReShade64.dll");
            if (!p.ReShade32Ready) missing.Add("ReShade32.dll");
            p.Ready = missing.Count == 0;
            p.Error = p.Ready ? "" : "HSF 补丁包缺少文件：" + string.Join(", ", missing);
            return p;
        }

        public static GameStatus GetStatus(string exePath, GameInfo game)
        {
            // An empty per-game mode is treated as "auto".
            var s = new GameStatus { ExePath = exePath, DesiredLanguage = DesiredMenuLanguage, InstallMode = string.IsNullOrEmpty(game.HsfInstallMode) ? "auto" : game.HsfInstallMode };
            string exeDir = Path.GetDirectoryName(exePath) ?? "";
            string bin = BinDir(game);
            s.IsSourceEngine = File.Exists(Path.Combine(bin, "engine.dll"));
            // "bin" forces the bin folder and "root" forces the exe folder. Any other mode picks
            // bin only when bin holds engine.dll. Example: mode "auto" with bin/engine.dll present
            // installs into bin.
            s.InstallDir = s.InstallMode == "bin" || (s.InstallMode != "root" && s.IsSourceEngine) ? bin : exeDir;
            s.Arch = ReadArch(exePath);
            s.Api = ReadApi(exePath);
            var record = LoadRecord(s.InstallDir);
            // A saved record names the proxy even if its file is gone. Without a record, the first
            // proxy name whose file text contains "ReShade" is used, and "" means none was found.
            string proxy = record?.Proxy ?? ProxyNames.FirstOrDefault(n => IsReShade(Path.Combine(s.InstallDir, n))) ?? "";
            s.ReShadePresent = proxy.Length > 0 && File.Exists(Path.Combine(s.InstallDir, proxy));
            if (s.ReShadePresent)
            {
                // The DLL is read as text so that strings embedded in it can be matched. The
                // version is the first dotted number after "ReShade ".
                string text = ReadText(Path.Combine(s.InstallDir, proxy));
                var m = System.Text.RegularExpressions.Regex.Match(text, @"ReShade (\d+(\.\d+)+)");
                s.ReShadeProxy = proxy;
                s.ReShadeVersion = m.Success ? m.Groups[1].Value : "";
                s.ReShadeReady = text.Contains("add-on support");
                // Kind is "HSF" only when this tool's record exists. A ReShade found without a
                // record also sets Conflict below.
                s.ReShadeKind = record != null ? "HSF" : "external";
            }
            // Every architecture other than x86, including an unreadable one, looks for the 64-bit
            // add-on.
            string addon = Path.Combine(s.InstallDir, s.Arch == "x86" ? "HSF.addon32" : "HSF.addon64");
            var ini = SM86IniConfig.ReadKeys(Path.Combine(s.InstallDir, "HSF", "HSF.ini"));
            // Installed needs a record whose added and replaced paths all still exist. A record
            // with empty lists counts as installed, because All is true for an empty sequence.
            s.Installed = record != null && record.Added.Concat(record.Replaced).All(File.Exists);
            // Partial catches leftovers: a record with missing files, or an add-on file with no
            // record at all.
            s.Partial = !s.Installed && (record != null || File.Exists(addon));
            s.Conflict = record == null && s.ReShadePresent;
            s.HsfVersion = ini.TryGetValue("Version", out var v) ? v : "";
            s.InstalledLanguage = ini.TryGetValue("Language", out var l) ? l : "";
            // This is only compared once HSF is installed, so a fresh folder never reports a
            // mismatch.
            s.LanguageMismatch = s.Installed && s.InstalledLanguage != s.DesiredLanguage;
            string shaders = Path.Combine(s.InstallDir, "reshade-shaders");
            s.LaunchPadInstalled = FindFiles(shaders, "*LAUNCHPAD*").Any();
            s.LumeniteDetected = FindFiles(shaders, "*Lumenite*").Any();
            s.FlowSourceName = s.LaunchPadInstalled ? "iMMERSE LaunchPad" : s.LumeniteDetected ? "Lumenite" : "";
            s.MfgUnlockerInstalled = File.Exists(Path.Combine(s.InstallDir, "HSF", "mods", "MFG-Unlocker.dll"));
            var pkg = GetPackageInfo();
            // Installing needs a readable architecture, a complete package, and neither an
            // existing install nor a ReShade without a record.
            s.CanInstall = !s.Installed && !s.Conflict && s.Arch != "" && pkg.Ready;
            s.CanInstallLaunchPad = s.Installed && !s.LaunchPadInstalled;
            s.CanInstallMfgUnlocker = s.Installed && !s.MfgUnlockerInstalled && pkg.MfgUnlockerReady;
            // Messages are chosen in priority order: conflict, installed, partial, unknown
            // architecture, then ready to install.
            s.Message = s.Conflict ? "检测到其他 ReShade（" + proxy + "），请先移除后再安装 HSF"
                : s.Installed ? (s.LanguageMismatch ? "HSF 已安装，菜单语言与设置不一致" : "HSF 已安装")
                : s.Partial ? "HSF 文件不完整，请还原后重新安装"
                : s.Arch == "" ? "无法识别游戏 exe 的位数"
                : "可以安装 HSF";
            return s;
        }

        /// <summary>Places ReShade and the add-on for the game's architecture and the desired language.</summary>
        public static InstallResult Install(GameInfo game)
        {
            // Status is read again here, so the directory, architecture and conflict state match
            // GetStatus. An existing install is not rejected, so running this again overwrites the
            // placed files.
            var s = GetStatus(game.ExePath, game);
            var pkg = GetPackageInfo();
            if (s.Conflict) return new InstallResult { Error = s.Message };
            if (!pkg.Ready) return new InstallResult { Error = pkg.Error };
            if (s.Arch == "") return new InstallResult { Error = s.Message };
            bool x86 = s.Arch == "x86";
            // On a reinstall the existing record keeps its proxy and file lists. A new record
            // picks d3d9.dll for dx9 games and dxgi.dll for every other API, including "unknown".
            var record = LoadRecord(s.InstallDir) ?? new InstallRecord { Proxy = s.Api == "dx9" ? "d3d9.dll" : "dxgi.dll" };
            string hsfDir = Path.Combine(s.InstallDir, "HSF");
            Directory.CreateDirectory(Path.Combine(hsfDir, "backup"));
            void Place(string src, string name)
            {
                string target = Path.Combine(s.InstallDir, name);
                // Only a target not yet in the record gets backed up. This keeps a reinstall from
                // overwriting the original backup with a copy of the file this tool placed.
                if (!record.Added.Concat(record.Replaced).Contains(target, StringComparer.OrdinalIgnoreCase))
                {
                    // Backups are kept in HSF/backup under the file name alone, which is how
                    // Restore finds them again.
                    if (File.Exists(target)) { File.Copy(target, Path.Combine(hsfDir, "backup", name), true); record.Replaced.Add(target); }
                    else record.Added.Add(target);
                }
                File.Copy(Path.Combine(PatchRoot, src), target, true);
            }
            Place(x86 ? "ReShade32.dll" : "ReShade64.dll", record.Proxy);
            Place(x86 ? "HSF.addon32" : "HSF.addon64", x86 ? "HSF.addon32" : "HSF.addon64");
            // GetStatus reads Version and Language back from this file.
            File.WriteAllText(Path.Combine(hsfDir, "HSF.ini"), "[HSF]\nVersion=" + pkg.Version + "\nLanguage=" + DesiredMenuLanguage + "\n");
            // The record is saved only after both copies succeed. If a copy throws, the exception
            // reaches the caller and the record is not written.
            SaveRecord(s.InstallDir, record);
            return new InstallResult { Success = true, Message = "HSF " + pkg.Version + " 已安装（" + DesiredMenuLanguage + "）：" + s.InstallDir };
        }

        /// <summary>Removes what the install added and puts back what it replaced.</summary>
        public static InstallResult Restore(GameInfo game)
        {
            // The directory comes from GetStatus, so it follows the game's current install mode.
            string dir = GetStatus(game.ExePath, game).InstallDir;
            var record = LoadRecord(dir);
            if (record == null) return new InstallResult { Error = "没有找到 HSF 安装记录" };
            string hsfDir = Path.Combine(dir, "HSF");
            // Added files are deleted first, then replaced files are copied back from HSF/backup.
            // A missing backup leaves that file unchanged.
            foreach (var f in record.Added) if (File.Exists(f)) File.Delete(f);
            foreach (var f in record.Replaced)
            {
                string saved = Path.Combine(hsfDir, "backup", Path.GetFileName(f));
                if (File.Exists(saved)) File.Copy(saved, f, true);
            }
            // The HSF folder must be removed only after the copies above, because it holds the
            // backups along with the ini, the record and anything in mods. Files outside the
            // record, such as reshade-shaders, stay in place.
            Directory.Delete(hsfDir, true);
            return new InstallResult { Success = true, Message = "HSF 已还原：" + dir };
        }

        /// <summary>
        /// Copies the DLL into HSF/mods and overwrites any earlier copy. Because the DLL lives
        /// inside HSF, Restore removes it along with that folder.
        /// </summary>
        public static InstallResult InstallMfgUnlocker(GameInfo game)
        {
            var s = GetStatus(game.ExePath, game);
            string src = Path.Combine(PatchRoot, "MFG-Unlocker", "MFG-Unlocker.dll");
            if (!s.Installed) return new InstallResult { Error = "请先安装 HSF" };
            if (!File.Exists(src)) return new InstallResult { Error = "补丁包里没有 MFG-Unlocker" };
            string mods = Path.Combine(s.InstallDir, "HSF", "mods");
            Directory.CreateDirectory(mods);
            File.Copy(src, Path.Combine(mods, "MFG-Unlocker.dll"), true);
            return new InstallResult { Success = true, Message = "MFG-Unlocker 已放入 " + mods };
        }

        /// <summary>
        /// Downloads the latest iMMERSE release's LaunchPad asset from GitHub into the game's
        /// reshade-shaders folder (a zip is unpacked there), reporting progress; stops on cancel.
        /// </summary>
        public static async Task<InstallResult> InstallLaunchPadAsync(GameInfo game, IProgress<LaunchPadProgress> progress, CancellationToken token)
        {
            var s = GetStatus(game.ExePath, game);
            if (!s.Installed) return new InstallResult { Error = "请先安装 HSF" };
            using var client = new System.Net.Http.HttpClient();
            // GitHub's API rejects requests that carry no User-Agent header.
            client.DefaultRequestHeaders.UserAgent.ParseAdd("DLSSFrameGenEnabler-WebUI/1.76");
            // This metadata request takes no cancellation token and runs before the try, so its
            // exceptions reach the caller directly.
            using var doc = System.Text.Json.JsonDocument.Parse(await client.GetStringAsync(LaunchPadApi));
            var assets = doc.RootElement.TryGetProperty("assets", out var a) ? a.EnumerateArray().ToList() : [];
            if (assets.Count == 0) return new InstallResult { Error = "iMMERSE 发行版里没有可下载的文件" };
            // When nothing matches, FirstOrDefault returns a default JsonElement whose ValueKind
            // is Undefined, and the next line then falls back to the first asset.
            var asset = assets.FirstOrDefault(x => (x.GetProperty("name").GetString() ?? "").IndexOf("launchpad", StringComparison.OrdinalIgnoreCase) >= 0);
            if (asset.ValueKind == System.Text.Json.JsonValueKind.Undefined) asset = assets[0];
            // GetFileName strips any path parts from the asset name before it is used for the temp
            // and target files.
            string name = Path.GetFileName(asset.GetProperty("name").GetString() ?? "LaunchPad.zip");
            string shaders = Path.Combine(s.InstallDir, "reshade-shaders");
            Directory.CreateDirectory(shaders);
            // The GUID prefix gives each download its own temp file, and the finally block deletes
            // it whatever the outcome.
            string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "-" + name);
            try
            {
                // ResponseHeadersRead returns as soon as the headers arrive, so the body streams
                // through the loop below and progress can be reported during the download.
                using (var response = await client.GetAsync(asset.GetProperty("browser_download_url").GetString(), System.Net.Http.HttpCompletionOption.ResponseHeadersRead, token))
                {
                    response.EnsureSuccessStatusCode();
                    // TotalBytes is 0 when the server sends no Content-Length. The first report
                    // shows 0 bytes downloaded, so the caller can display a starting state.
                    long total = response.Content.Headers.ContentLength ?? 0, done = 0;
                    using var input = await response.Content.ReadAsStreamAsync();
                    using var output = File.Create(temp);
                    var buffer = new byte[81920];
                    int read;
                    progress.Report(new LaunchPadProgress { TotalBytes = total });
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, read, token);
                        done += read;
                        progress.Report(new LaunchPadProgress { DownloadedBytes = done, TotalBytes = total });
                    }
                }
                if (name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    using var zip = System.IO.Compression.ZipFile.OpenRead(temp);
                    // Entries with an empty Name are directories and are skipped; folders are
                    // created from the file paths instead.
                    foreach (var e in zip.Entries.Where(e => e.Name.Length > 0))
                    {
                        string target = Path.GetFullPath(Path.Combine(shaders, e.FullName));
                        // An entry whose resolved path falls outside the shaders folder, such as
                        // "../x.fx", is skipped. The appended separator also stops a sibling
                        // folder like "reshade-shaders2" from passing the prefix test.
                        if (!target.StartsWith(Path.GetFullPath(shaders) + Path.DirectorySeparatorChar)) continue;
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        System.IO.Compression.ZipFileExtensions.ExtractToFile(e, target, true);
                    }
                }
                else File.Copy(temp, Path.Combine(shaders, name), true);
                return new InstallResult { Success = true, Message = "LaunchPad 光流源已安装：" + shaders };
            }
            catch (OperationCanceledException)
            {
                // The token reaches both the request and the copy loop, and TaskCanceledException
                // derives from OperationCanceledException, so a cancel at either point lands here.
                // Other exceptions propagate after the temp file has been removed.
                return new InstallResult { Error = "已取消" };
            }
            finally
            {
                try { File.Delete(temp); } catch { }
            }
        }

        /// <summary>
        /// Prefers a bin folder next to the exe. Otherwise it returns GamePath/bin, or a relative
        /// "bin" when GamePath is null, without checking that the folder exists.
        /// </summary>
        private static string BinDir(GameInfo game)
        {
            string exeBin = Path.Combine(Path.GetDirectoryName(game.ExePath) ?? "", "bin");
            return Directory.Exists(exeBin) ? exeBin : Path.Combine(game.GamePath ?? "", "bin");
        }

        /// <summary>"x64" or "x86" from the PE header's machine field, "" when it is not an exe.</summary>
        private static string ReadArch(string exe)
        {
            try
            {
                using var r = new BinaryReader(File.OpenRead(exe));
                if (r.ReadUInt16() != 0x5A4D) return "";
                // The DOS header stores the PE header's file offset at 0x3C. The machine field
                // follows the 4-byte PE signature. A short or unreadable file throws, which gives
                // "".
                r.BaseStream.Position = 0x3C;
                r.BaseStream.Position = r.ReadInt32();
                if (r.ReadUInt32() != 0x4550) return "";
                // An ARM64 image yields "arm64", which the install code treats like any 64-bit
                // game.
                return r.ReadUInt16() switch { 0x8664 => "x64", 0xAA64 => "arm64", 0x14C => "x86", _ => "" };
            }
            catch { return ""; }
        }

        /// <summary>The graphics API from the DLL names the exe imports.</summary>
        private static string ReadApi(string exe)
        {
            try
            {
                // Reads at most the first 64 MiB (64 << 20 bytes) and searches it as lowercase
                // ASCII text, so any embedded mention of a DLL name counts, not only a real
                // import.
                var bytes = new byte[Math.Min(new FileInfo(exe).Length, 64L << 20)];
                using (var f = File.OpenRead(exe)) f.Read(bytes, 0, bytes.Length);
                string text = System.Text.Encoding.ASCII.GetString(bytes).ToLowerInvariant();
                // List order sets the priority: an exe that names both d3d12.dll and d3d11.dll
                // reports dx12.
                foreach (var (dll, api) in new[] { ("d3d12.dll", "dx12"), ("d3d11.dll", "dx11"), ("d3d9.dll", "dx9"), ("vulkan-1.dll", "vulkan"), ("opengl32.dll", "opengl") })
                    if (text.Contains(dll)) return api;
            }
            catch { }
            // Returned both when nothing matches and when the file cannot be read.
            return "unknown";
        }

        /// <summary>
        /// A case-sensitive text search of the whole trimmed file, done through ReadText.
        /// </summary>
        private static bool IsReShade(string file) => File.Exists(file) && ReadText(file).Contains("ReShade");

        private static InstallRecord? LoadRecord(string dir)
        {
            string f = Path.Combine(dir, "HSF", "hsf-install.json");
            // Null means no install record; malformed JSON throws to the caller.
            return File.Exists(f) ? System.Text.Json.JsonSerializer.Deserialize<InstallRecord>(File.ReadAllText(f)) : null;
        }

        private static void SaveRecord(string dir, InstallRecord record) =>
            File.WriteAllText(Path.Combine(dir, "HSF", "hsf-install.json"), System.Text.Json.JsonSerializer.Serialize(record));

        /// <summary>
        /// Returns the trimmed file contents, or "" when the file is missing or unreadable. It is
        /// also used on binary DLLs, where only the embedded ASCII strings matter.
        /// </summary>
        private static string ReadText(string file)
        {
            try { return File.Exists(file) ? File.ReadAllText(file).Trim() : ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Searches subfolders too. A missing folder gives an empty sequence instead of an
        /// exception.
        /// </summary>
        private static IEnumerable<string> FindFiles(string dir, string pattern) =>
            Directory.Exists(dir) ? Directory.EnumerateFiles(dir, pattern, SearchOption.AllDirectories) : [];

        internal static string Sha256(string file)
        {
            using var sha = System.Security.Cryptography.SHA256.Create();
            using var f = File.OpenRead(file);
            // Lowercase hex with dashes removed: 64 characters for the 32-byte digest.
            return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }
    }
}
