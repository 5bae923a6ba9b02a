/*
 * Copies patch files from scheme folders under PatchesRoot into a game's folder and keeps, per
 * game and per kind, a JSON list of target paths that were newly added or that replaced existing
 * files. Installs and TroubleshootSelected both go through CopyIn, which classifies each path the
 * first time it is seen and backs up what it overwrites. Restore deletes the added files, copies
 * backups over the replaced ones, then removes the record and backups. SwitchSm86Proxy and
 * RecordConfigNameRename move a placed file and update the record through Rename, so later
 * restores and IsInstalled checks see the new name. Records are found either through the game's
 * backup folder name or by scanning every backup folder for a matching ExeDir.
 */
using System.Text.Json;
using DLSSFrameGenEnabler_WinUI3.Models;

namespace DLSSFrameGenEnabler_WinUI3.Services
{
    /// <summary>
    /// Installs and restores the patch schemes kept under Patches beside the exe. Every game file
    /// an install replaces is first copied to backup/&lt;game&gt;/&lt;kind&gt;/, and
    /// backup/&lt;game&gt;/&lt;kind&gt;.json records what was added and replaced, so a restore can
    /// undo it and a refresh can read the state back.
    /// </summary>
    public static class FilePatcher
    {
        /// <summary>
        /// Each kind names both the JSON file and the backup subfolder, so framegen and dlss5
        /// installs for one game are tracked and restored separately.
        /// </summary>
        internal const string FrameGenRecord = "framegen";
        internal const string Dlss5Record = "dlss5";
        /// <summary>
        /// Possible SM86 proxy names. Their order decides which one wins in InstallFrameGen and
        /// DetectSm86Proxy when several are present.
        /// </summary>
        internal static readonly string[] Sm86Proxies = ["version.dll", "dxgi.dll", "winmm.dll", "dinput8.dll", "d3d11.dll", "dsound.dll", "wininet.dll", "winhttp.dll"];
        /// <summary>
        /// Marked Important in GetTroubleshootFiles; matched without regard to case.
        /// </summary>
        private static readonly string[] ImportantTroubleshootFiles = ["nvngx_dlssg.dll", "sl.dlss_g.dll", "sl.interposer.dll"];

        internal static string PatchesRoot => Path.Combine(AppContext.BaseDirectory, "Patches");
        internal static string BackupRoot => Path.Combine(AppContext.BaseDirectory, "backup");

        /// <summary>
        /// Added and Replaced hold full target paths, and a path appears in at most one of them
        /// because CopyIn only classifies paths it has not seen. Proxy is set only for the sm86
        /// scheme.
        /// </summary>
        public class PatchRecord
        {
            public string Scheme { get; set; } = "";
            public string ExeDir { get; set; } = "";
            public string Api { get; set; } = "";
            public string Proxy { get; set; } = "";
            public List<string> Added { get; set; } = [];
            public List<string> Replaced { get; set; } = [];
        }

        /// <summary>
        /// The three schemes share the framegen record. Installing one over another extends the
        /// same record, and a single restore undoes both.
        /// </summary>
        public static bool InstallClassicFrameGen(GameInfo game) => InstallFrameGen(game, "classic", "经典模式", "经典模式");

        public static bool InstallAdvancedFrameGen(GameInfo game) => InstallFrameGen(game, "mfg", "MFG方案", "高级模式");

        public static bool InstallAdvancedSM86FrameGen(GameInfo game) => InstallFrameGen(game, "sm86", "SM86多帧生成", "高级模式");

        public static bool RestoreFrameGen(GameInfo game)
        {
            // Returns false and leaves FrameGenMode untouched when no record exists.
            if (!Restore(game, FrameGenRecord)) return false;
            game.FrameGenMode = null;
            return true;
        }

        /// <summary>The GITC DLSS5 base files for one API; DX9 has a 32 and a 64 bit build.</summary>
        public static bool InstallGITCDLSS5_Base(GameInfo game, string api, string installSubDir, bool is32bit)
        {
            // For dx9, the bitness picks a subfolder; for example, dx9 with is32bit gives GITC
            // DLSS5\dx9\x86. Other APIs ignore is32bit.
            string src = Path.Combine(PatchesRoot, "GITC DLSS5", api);
            if (api == "dx9") src = Path.Combine(src, is32bit ? "x86" : "x64");
            // Install has already saved the record; it is saved again once Api is set.
            var record = Install(game, Dlss5Record, "gitc", src, TargetDir(game, installSubDir));
            record.Api = api;
            SaveRecord(game, Dlss5Record, record);
            // Any non-dx9 install clears the DX9 flag.
            game.Dx9Dlss5Enabled = api == "dx9";
            return true;
        }

        /// <summary>The DLSS NR model for the GPU generation: "2030", "40" or "50".</summary>
        public static bool InstallGITCDLSS5_DLSSNR(GameInfo game, string gpu, string installSubDir)
        {
            // Shares the dlss5 record with the base install, so RestoreGITCDLSS5 removes both. The
            // record's Api stays as the base install set it.
            Install(game, Dlss5Record, "gitc", Path.Combine(PatchesRoot, "GITC DLSS5", "NR", gpu), TargetDir(game, installSubDir));
            return true;
        }

        /// <summary>Undoes the base files and the NR model of any API, DX9 included.</summary>
        public static bool RestoreGITCDLSS5(GameInfo game)
        {
            if (!Restore(game, Dlss5Record)) return false;
            game.Dx9Dlss5Enabled = false;
            return true;
        }

        /// <summary>The proxy DLL name the SM86 install uses in that folder.</summary>
        public static string DetectSm86Proxy(string gameDir)
        {
            // The recorded proxy is used only if that file still exists. Otherwise the first
            // Sm86Proxies name present in the folder is used, or version.dll when none is.
            var record = FindRecords(FrameGenRecord).FirstOrDefault(r => SamePath(r.ExeDir, gameDir) && r.Proxy.Length > 0);
            if (record != null && File.Exists(Path.Combine(gameDir, record.Proxy))) return record.Proxy;
            return Sm86Proxies.FirstOrDefault(p => File.Exists(Path.Combine(gameDir, p))) ?? "version.dll";
        }

        public static bool SwitchSm86Proxy(string gameDir, string proxy, out string message)
        {
            // Accepts the name with or without .dll and in any case; for example, DXGI becomes
            // dxgi.dll. Names outside Sm86Proxies are refused.
            string target = proxy.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? proxy : proxy + ".dll";
            target = Sm86Proxies.FirstOrDefault(p => p.Equals(target, StringComparison.OrdinalIgnoreCase)) ?? "";
            if (target.Length == 0) { message = "不支持的代理 DLL：" + proxy; return false; }
            string current = DetectSm86Proxy(gameDir);
            string from = Path.Combine(gameDir, current), to = Path.Combine(gameDir, target);
            if (!File.Exists(from)) { message = "找不到当前代理 DLL：" + current; return false; }
            // Refuses rather than overwrite an existing file under the target name.
            if (File.Exists(to)) { message = "目标文件已存在：" + target; return false; }
            // The file moves before any record changes. If no record matches the folder, only the
            // file is renamed.
            File.Move(from, to);
            // Every record whose ExeDir is this folder is updated, since the folder alone does not
            // tell which game's backup holds the record.
            foreach (var (game, record) in FindRecordsWithGame(FrameGenRecord).Where(x => SamePath(x.Record.ExeDir, gameDir)))
            {
                // The GameInfo here carries only the backup folder's name, which is all Rename and
                // SaveRecord need to reach that record and its backups.
                Rename(game, record, from, to);
                SaveRecord(game, FrameGenRecord, record);
            }
            message = "";
            return true;
        }

        /// <summary>The renamed file joins the game's record, so a restore removes it.</summary>
        public static void RecordConfigNameRename(GameInfo game, string oldPath, string newPath)
        {
            // Starts a fresh record when none exists, so a restore still removes the renamed file.
            var record = LoadRecord(game, FrameGenRecord) ?? new PatchRecord { ExeDir = ExeDir(game) };
            Rename(game, record, oldPath, newPath);
            SaveRecord(game, FrameGenRecord, record);
        }

        public static List<(string Name, bool Important)> GetTroubleshootFiles(GameInfo game)
        {
            string dir = TroubleshootDir(game);
            if (!Directory.Exists(dir)) return [];
            // Sorted by name, ignoring case.
            return Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .Select(n => (n!, ImportantTroubleshootFiles.Contains(n, StringComparer.OrdinalIgnoreCase))).ToList();
        }

        /// <summary>Replaces the chosen files in the game folder, backed up like an install.</summary>
        public static int TroubleshootSelected(GameInfo game, List<string> names)
        {
            string dir = TroubleshootDir(game);
            var record = LoadRecord(game, FrameGenRecord) ?? new PatchRecord { ExeDir = ExeDir(game) };
            int count = 0;
            foreach (var name in names)
            {
                // Only the file name part of each entry is used, so an entry with directory parts
                // still resolves inside the troubleshoot folder and the exe folder.
                string src = Path.Combine(dir, Path.GetFileName(name));
                // Names without a matching file are skipped and not counted.
                if (!File.Exists(src)) continue;
                CopyIn(game, FrameGenRecord, record, src, Path.Combine(ExeDir(game), Path.GetFileName(name)));
                count++;
            }
            SaveRecord(game, FrameGenRecord, record);
            return count;
        }

        /// <summary>
        /// True when a record of that kind exists for the folder and every file it placed is still
        /// there. dx9Only narrows a DLSS5 record to the DX9 build.
        /// </summary>
        internal static bool IsInstalled(string exeDir, string kind, bool dx9Only)
        {
            return FindRecords(kind).Any(r => SamePath(r.ExeDir, exeDir)
                && (!dx9Only || r.Api == "dx9")
                && r.Added.Concat(r.Replaced).All(File.Exists));
        }

        private static bool InstallFrameGen(GameInfo game, string scheme, string folder, string mode)
        {
            // The source folder name differs from the scheme id stored in the record; for example,
            // sm86 comes from SM86多帧生成.
            var record = Install(game, FrameGenRecord, scheme, Path.Combine(PatchesRoot, folder), ExeDir(game));
            // The proxy is the first Sm86Proxies name among the record's files. First throws when
            // the scheme placed none of them.
            if (scheme == "sm86") record.Proxy = Sm86Proxies.First(p => record.Added.Concat(record.Replaced).Any(f => Path.GetFileName(f).Equals(p, StringComparison.OrdinalIgnoreCase)));
            SaveRecord(game, FrameGenRecord, record);
            game.FrameGenMode = mode;
            return true;
        }

        private static PatchRecord Install(GameInfo game, string kind, string scheme, string srcDir, string targetDir)
        {
            // A missing source folder throws before anything in the game folder is touched.
            if (!Directory.Exists(srcDir)) throw new DirectoryNotFoundException("缺少补丁文件：" + srcDir);
            Directory.CreateDirectory(targetDir);
            // An existing record is extended rather than replaced, so files from earlier installs
            // of the same kind stay tracked.
            var record = LoadRecord(game, kind) ?? new PatchRecord { ExeDir = ExeDir(game) };
            record.Scheme = scheme;
            // Only the top level of the source folder is copied; subfolders are not.
            foreach (var file in Directory.GetFiles(srcDir))
                CopyIn(game, kind, record, file, Path.Combine(targetDir, Path.GetFileName(file)));
            SaveRecord(game, kind, record);
            return record;
        }

        /// <summary>A game file is backed up the first time an install replaces it.</summary>
        private static void CopyIn(GameInfo game, string kind, PatchRecord record, string src, string target)
        {
            // A path already in the record is not backed up again. The backup therefore keeps the
            // game's file from before the first install, not a patch file from a later one.
            bool known = record.Added.Concat(record.Replaced).Any(f => SamePath(f, target));
            if (!known && File.Exists(target))
            {
                string backup = Path.Combine(GameBackupDir(game), kind);
                Directory.CreateDirectory(backup);
                // Backups are keyed by file name within the kind folder, and Restore and Rename
                // look them up the same way.
                File.Copy(target, Path.Combine(backup, Path.GetFileName(target)), true);
                record.Replaced.Add(target);
            }
            else if (!known)
            {
                record.Added.Add(target);
            }
            // The target is overwritten in every case, including a path already recorded.
            File.Copy(src, target, true);
        }

        private static bool Restore(GameInfo game, string kind)
        {
            var record = LoadRecord(game, kind);
            if (record == null) return false;
            string backup = Path.Combine(GameBackupDir(game), kind);
            // Added files are deleted first, then replaced ones are restored. A replaced file
            // whose backup is gone keeps the patch version.
            foreach (var file in record.Added)
                if (File.Exists(file)) File.Delete(file);
            foreach (var file in record.Replaced)
            {
                string saved = Path.Combine(backup, Path.GetFileName(file));
                if (File.Exists(saved)) File.Copy(saved, file, true);
            }
            // The record and backups are removed regardless, and the game's backup folder goes too
            // once it is empty.
            File.Delete(RecordPath(game, kind));
            if (Directory.Exists(backup)) Directory.Delete(backup, true);
            string gameDir = GameBackupDir(game);
            if (Directory.Exists(gameDir) && !Directory.EnumerateFileSystemEntries(gameDir).Any()) Directory.Delete(gameDir);
            return true;
        }

        /// <summary>
        /// The patch file (the SM86 proxy, if the record has one) now stands under newPath; a game
        /// file it had replaced at oldPath goes back in place from its backup, so every file the
        /// record names exists again.
        /// </summary>
        private static void Rename(GameInfo game, PatchRecord record, string oldPath, string newPath)
        {
            // If oldPath was not an added file, newPath is appended so the moved file is still
            // deleted on restore.
            int i = record.Added.FindIndex(f => SamePath(f, oldPath));
            if (i >= 0) record.Added[i] = newPath;
            else record.Added.Add(newPath);
            // Keeps Proxy in step with the new file name.
            if (record.Proxy.Length > 0) record.Proxy = Path.GetFileName(newPath);
            string saved = Path.Combine(GameBackupDir(game), FrameGenRecord, Path.GetFileName(oldPath));
            // When oldPath had held a replaced game file, its backup is copied back so that name
            // holds the game's own file again. The backup stays for Restore.
            if (record.Replaced.Any(f => SamePath(f, oldPath)) && File.Exists(saved)) File.Copy(saved, oldPath, true);
        }

        /// <summary>
        /// Falls back to GamePath when the exe path has no directory part.
        /// </summary>
        private static string ExeDir(GameInfo game) => Path.GetDirectoryName(game.ExePath) ?? game.GamePath;

        private static string TargetDir(GameInfo game, string installSubDir) => installSubDir.Length > 0 ? Path.Combine(ExeDir(game), installSubDir) : ExeDir(game);

        /// <summary>
        /// The subfolder is the record's Scheme, for example sm86, or classic when there is no
        /// record or the scheme is empty.
        /// </summary>
        private static string TroubleshootDir(GameInfo game) => Path.Combine(PatchesRoot, "排错修复", LoadRecord(game, FrameGenRecord)?.Scheme is { Length: > 0 } s ? s : "classic");

        private static string GameBackupDir(GameInfo game)
        {
            // Uses the trimmed game name, or the exe's name when the name is blank; for example, a
            // blank name with Foo.exe gives backup\Foo.
            string name = string.IsNullOrWhiteSpace(game.Name) ? Path.GetFileNameWithoutExtension(game.ExePath) : game.Name.Trim();
            // Characters not allowed in file names become underscores, so every game name maps to
            // a single folder.
            foreach (char c in Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' })) name = name.Replace(c, '_');
            return Path.Combine(BackupRoot, name);
        }

        private static string RecordPath(GameInfo game, string kind) => Path.Combine(GameBackupDir(game), kind + ".json");

        private static PatchRecord? LoadRecord(GameInfo game, string kind)
        {
            string path = RecordPath(game, kind);
            return File.Exists(path) ? JsonSerializer.Deserialize<PatchRecord>(File.ReadAllText(path)) : null;
        }

        private static void SaveRecord(GameInfo game, string kind, PatchRecord record)
        {
            Directory.CreateDirectory(GameBackupDir(game));
            File.WriteAllText(RecordPath(game, kind), JsonSerializer.Serialize(record, new JsonSerializerOptions { WriteIndented = true }));
        }

        private static IEnumerable<PatchRecord> FindRecords(string kind) => FindRecordsWithGame(kind).Select(x => x.Record);

        private static IEnumerable<(GameInfo Game, PatchRecord Record)> FindRecordsWithGame(string kind)
        {
            // Yields nothing before any backup exists.
            if (!Directory.Exists(BackupRoot)) yield break;
            foreach (var dir in Directory.GetDirectories(BackupRoot))
            {
                string path = Path.Combine(dir, kind + ".json");
                PatchRecord? record = null;
                // Unreadable or malformed records are skipped so one bad file does not stop the
                // scan.
                try { if (File.Exists(path)) record = JsonSerializer.Deserialize<PatchRecord>(File.ReadAllText(path)); } catch { }
                // A folder name has no characters that GameBackupDir would replace, so this
                // GameInfo maps back to the same folder.
                if (record != null) yield return (new GameInfo { Name = Path.GetFileName(dir) }, record);
            }
        }

        /// <summary>
        /// Compares full paths ignoring case, with trailing slashes removed, so Game\ and game
        /// match.
        /// </summary>
        private static bool SamePath(string a, string b) =>
            string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
    }
}
