/*
 * Handles the web UI's requests for per-game tools and for the Smooth Motion feature, and reports
 * back through PostStatus or a typed JSON message from PostJson. Game handlers read an "exe" field
 * from the incoming JSON and resolve it to a GameInfo. They check preconditions, then rename
 * files, call FilePatcher, or update and persist the game list. The Smooth Motion path probes the
 * driver, reads per-game profile and mod state, and posts one combined snapshot; applying a change
 * either calls SmoothMotionNvapi in-process or relaunches this executable elevated and reads its
 * JSON result file. A shared _smoothBusy flag keeps refresh and apply from overlapping.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using DLSSFrameGenEnabler_WinUI3.Models;
using DLSSFrameGenEnabler_WinUI3.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace WebUI.Beta;

public partial class MainForm : Form
{
    /// <summary>
    /// Returns the full path of the zip written to the desktop. IO failures propagate to the
    /// caller, but the temporary staging folder is removed in every case.
    /// </summary>
    private string BuildLogZip()
    {
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // GetFolderPath yields an empty string when the folder can't be resolved, so the export
        // stops with an IOException instead of building the zip path from an empty folder.
        if (string.IsNullOrEmpty(desktop)) throw new IOException("Desktop folder not found");
        Directory.CreateDirectory(desktop);
        // A fresh GUID-named folder under the temp path keeps repeated exports from mixing files;
        // only this folder's contents end up in the zip.
        string temp = Path.Combine(Path.GetTempPath(), "DFGE_Logs_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            string baseDir = AppContext.BaseDirectory;
            // Logs come from two places: the application folder and a folder under roaming
            // AppData.
            string appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DLSSFrameGenEnabler");
            // Copy logs (last 1000 lines if too big)
            CopyLogForExport(Path.Combine(baseDir, "error.log"), Path.Combine(temp, "error.log"));
            CopyLogForExport(Path.Combine(baseDir, "startup.log"), Path.Combine(temp, "startup.log"));
            // Sources that do not exist are skipped by CopyLogForExport, so the zip holds only the
            // files that are present.
            CopyLogForExport(Path.Combine(appDataDir, "save_debug.log"), Path.Combine(temp, "save_debug.log"));
            CopyLogForExport(Path.Combine(appDataDir, "settings.json"), Path.Combine(temp, "settings.json"));
            // System info
            var sb = new StringBuilder();
            // Labels are Chinese whatever the UI language is; the report mixes environment facts
            // with the current _settings values.
            sb.AppendLine("导出时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("软件版本: " + Application.ProductVersion);
            sb.AppendLine("软件目录: " + AppContext.BaseDirectory);
            sb.AppendLine("操作系统: " + RuntimeInformation.OSDescription);
            sb.AppendLine("64 位系统: " + Environment.Is64BitOperatingSystem);
            sb.AppendLine(".NET: " + RuntimeInformation.FrameworkDescription);
            sb.AppendLine("处理器数: " + Environment.ProcessorCount);
            sb.AppendLine("深色模式: " + _settings.DarkMode);
            sb.AppendLine("动画效果: " + _settings.EnableAnimation);
            sb.AppendLine("窗口材质: " + _settings.BackdropType);
            sb.AppendLine("语言: " + _settings.Language);
            sb.AppendLine("字体大小: " + _settings.FontSize);
            sb.AppendLine("记住游戏列表: " + _settings.RememberGames);
            sb.AppendLine("启动弹窗: " + _settings.ShowStartupDialog);
            sb.AppendLine("选定显卡: " + _settings.SelectedGpuName);
            // Written as UTF-8 without a BOM, the same encoding used for trimmed logs.
            File.WriteAllText(Path.Combine(temp, "system_info.txt"), sb.ToString(), new UTF8Encoding(false));
            // The stamp has one-second resolution. ZipFile.CreateFromDirectory throws IOException
            // if the target zip already exists, for example after two exports within the same
            // second.
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string zipPath = Path.Combine(desktop, "DLSS软件日志_" + stamp + ".zip");
            // Passing includeBaseDirectory false puts the files at the zip root instead of under
            // the GUID folder name.
            ZipFile.CreateFromDirectory(temp, zipPath, CompressionLevel.Optimal, false);
            return zipPath;
        }
        finally
        {
            // Cleanup errors are swallowed so they never replace the returned path or the original
            // exception.
            try { Directory.Delete(temp, true); } catch { }
        }
    }

    /// <summary>
    /// Copies one file into the export folder and trims it when it is large. A missing source is
    /// skipped silently.
    /// </summary>
    private static void CopyLogForExport(string source, string destination)
    {
        if (!File.Exists(source)) return;
        // The limit is 5 MiB, or 5,242,880 bytes; larger files keep only their last 1000 lines.
        const int MaxSize = 5 * 1024 * 1024;
        if (new FileInfo(source).Length > MaxSize)
        {
            var allLines = File.ReadAllLines(source);
            var tail = allLines.Skip(Math.Max(0, allLines.Length - 1000)).ToArray();
            File.WriteAllLines(destination, tail, new UTF8Encoding(false));
        }
        else
        {
            // Files under the limit are copied byte for byte, overwriting any existing
            // destination.
            File.Copy(source, destination, true);
        }
    }

    /// <summary>
    /// Renames the game's version.dll, in the executable's folder, to another DLL name picked from
    /// a fixed list. This works only for games in Advanced Mode, and each refusal posts a status
    /// and returns without touching the disk.
    /// </summary>
    private void ApplyConfigName(JsonElement root)
    {
        string exe = root.TryGetProperty("exe", out var e) ? e.GetString() ?? "" : "";
        string cfgName = root.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
        GameInfo? game = FindGame(exe);
        if (game == null)
        {
            PostStatus(Lang("找不到这个游戏", "Game not found"));
            return;
        }
        // FrameGenMode is compared with the exact stored label, so any other mode value is
        // refused.
        if (game.FrameGenMode != "高级模式")
        {
            PostStatus(Lang("配置名修改仅对高级模式开放", "Config name modify is only available for Advanced Mode"));
            return;
        }
        string[] allowed = ["dinput8", "winmm", "d3d9", "d3d10", "d3d11", "d3d12", "dxgi", "dsound", "wininet", "winhttp", "binkw64", "bink2w64", "xinput1_1", "xinput1_2", "xinput1_3", "xinput1_4", "xinput9_1_0", "xinputuap"];
        // Matching ignores case, so "DXGI" passes and produces DXGI.dll with the caller's casing.
        if (!allowed.Contains(cfgName, StringComparer.OrdinalIgnoreCase))
        {
            PostStatus(Lang("配置名不合法", "Invalid config name"));
            return;
        }
        try
        {
            string exeDir = Path.GetDirectoryName(game.ExePath) ?? "";
            string oldPath = Path.Combine(exeDir, "version.dll");
            // Both the source and the target DLL sit beside the game executable.
            string newPath = Path.Combine(exeDir, cfgName + ".dll");
            if (!File.Exists(oldPath))
            {
                PostStatus(Lang("未找到 version.dll，请先确认高级模式已正确安装", "version.dll not found. Confirm Advanced Mode is installed"));
                return;
            }
            // Nothing is overwritten: if the target DLL already exists, the rename is refused.
            if (cfgName.Equals("version", StringComparison.OrdinalIgnoreCase) || File.Exists(newPath))
            {
                PostStatus(Lang("目标配置文件已存在，请勿更改配置名", "The target config file already exists"));
                return;
            }
            // The move happens before the rename is recorded, so FilePatcher learns only of
            // renames that succeeded. If recording throws, the file stays renamed and the failure
            // is reported.
            File.Move(oldPath, newPath);
            FilePatcher.RecordConfigNameRename(game, oldPath, newPath);
            PostStatus(Lang("已修改为 " + cfgName + ".dll，请自行测试能否进入游戏", "Renamed to " + cfgName + ".dll. Test whether the game launches"));
        }
        catch (Exception ex)
        {
            // The full exception is logged, and the user sees only its message.
            WriteLog("ConfigName FAILED: " + ex);
            PostStatus(Lang("配置名修改失败：" + ex.Message, "Failed to modify config name: " + ex.Message));
        }
    }

    /// <summary>
    /// Sends the candidate troubleshoot files for one game to the web UI as a "troubleshootFiles"
    /// message. RunTroubleshoot separately takes a "files" array of names for the same game.
    /// </summary>
    private void SendTroubleshootFiles(JsonElement root)
    {
        string exe = root.TryGetProperty("exe", out var e) ? e.GetString() ?? "" : "";
        GameInfo? game = FindGame(exe);
        if (game == null)
        {
            PostStatus(Lang("找不到这个游戏", "Game not found"));
            return;
        }
        // Troubleshooting is refused until frame generation is on for the game; RunTroubleshoot
        // checks the same flag.
        if (!game.FrameGenEnabled)
        {
            PostStatus(Lang("请先开启多帧生成后再使用排错修复", "Enable frame generation before using troubleshoot repair"));
            return;
        }
        try
        {
            List<(string Name, bool Important)> files = FilePatcher.GetTroubleshootFiles(game);
            if (files.Count == 0)
            {
                PostStatus(Lang("没有找到可用的排错文件", "No troubleshoot files found"));
                return;
            }
            var payload = new List<object>();
            // Tuple fields are mapped to lowercase anonymous members so the JSON carries "name"
            // and "important" keys.
            foreach (var f in files) payload.Add(new { name = f.Name, important = f.Important });
            // The exe value echoes the game's stored ExePath, not the raw request string.
            PostJson(new { type = "troubleshootFiles", exe = game.ExePath, files = payload });
        }
        catch (Exception ex)
        {
            WriteLog("TroubleshootFiles FAILED: " + ex);
            PostStatus(Lang("读取排错文件失败：" + ex.Message, "Failed to read troubleshoot files: " + ex.Message));
        }
    }

    /// <summary>
    /// Replaces the selected troubleshoot files for one game through
    /// FilePatcher.TroubleshootSelected and reports how many were replaced.
    /// </summary>
    private void RunTroubleshoot(JsonElement root)
    {
        string exe = root.TryGetProperty("exe", out var e) ? e.GetString() ?? "" : "";
        GameInfo? game = FindGame(exe);
        if (game == null)
        {
            PostStatus(Lang("找不到这个游戏", "Game not found"));
            return;
        }
        if (!game.FrameGenEnabled)
        {
            PostStatus(Lang("请先开启多帧生成后再使用排错修复", "Enable frame generation before using troubleshoot repair"));
            return;
        }
        try
        {
            var files = new List<string>();
            // A missing or non-array "files" field leaves the list empty, which ends in the
            // nothing-selected status.
            if (root.TryGetProperty("files", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in arr.EnumerateArray())
                {
                    // GetString throws for items that are not strings or null, and that exception
                    // lands in the catch below.
                    string name = item.GetString() ?? "";
                    // Only bare file names are kept. "x.dll" equals its own file name and passes,
                    // while "sub\x.dll" or "..\x.dll" differ from Path.GetFileName's result and
                    // are dropped.
                    if (!string.IsNullOrWhiteSpace(name) && Path.GetFileName(name) == name) files.Add(name);
                }
            }
            // Names that differ only by case collapse to the first one, so ["A.dll","a.dll"]
            // becomes ["A.dll"].
            files = files.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (files.Count == 0)
            {
                PostStatus(Lang("没有选择任何排错文件", "No troubleshoot files selected"));
                return;
            }
            int count = FilePatcher.TroubleshootSelected(game, files);
            // Settings are posted again only when at least one file was replaced.
            if (count > 0) PostSettings();
            PostStatus(count > 0 ? Lang($"排错修复完成，已替换 {count} 个文件", $"Troubleshoot completed, replaced {count} file(s)") : Lang("排错修复完成，但没有文件被替换", "Troubleshoot completed, but no files were replaced"));
        }
        catch (Exception ex)
        {
            WriteLog("TroubleshootRun FAILED: " + ex);
            PostStatus(Lang("排错修复失败：" + ex.Message, "Troubleshoot repair failed: " + ex.Message));
        }
    }

    /// <summary>
    /// Replaces the game's remark and tags with trimmed values from the request; absent fields
    /// clear them to empty.
    /// </summary>
    private void SaveRemark(JsonElement root)
    {
        string exe = root.TryGetProperty("exe", out var e) ? e.GetString() ?? "" : "";
        GameInfo? game = FindGame(exe);
        if (game == null)
        {
            PostStatus(Lang("找不到这个游戏", "Game not found"));
            return;
        }
        string remark = root.TryGetProperty("remark", out var r) ? r.GetString() ?? "" : "";
        string tags = root.TryGetProperty("tags", out var t) ? t.GetString() ?? "" : "";
        game.Remark = remark.Trim();
        game.Tags = tags.Trim();
        // The list is saved first and then pushed, so what is shown matches what was persisted.
        SaveGames();
        PushGames();
        PostStatus(Lang("备注/标签已保存", "Remark/tags saved"));
    }

    /// <summary>
    /// Empties the in-memory list, saves it and pushes it. The status text is not routed through
    /// Lang, so it stays Chinese.
    /// </summary>
    private void ClearGames()
    {
        _games.Clear();
        SaveGames();
        PushGames();
        PostStatus("列表已清空");
    }

    /// <summary>
    /// The display name is taken before removal so the status can still name the game. Its cached
    /// icon, keyed by ExePath, is dropped as well.
    /// </summary>
    private void RemoveGame(GameInfo game)
    {
        string name = GameDisplayName(game);
        _games.Remove(game);
        _iconCache.Remove(game.ExePath);
        SaveGames();
        PushGames();
        PostStatus(Lang("已从列表移除：" + name, "Removed from list: " + name));
    }

    /// <summary>
    /// Splits the number into its last two digits and the rest, with the minor part padded to two
    /// digits. For example, 56694 gives "566.94" and 55205 gives "552.05", while zero returns a
    /// fixed placeholder.
    /// </summary>
    private static string FormatDriverVersion(uint version)
    {
        if (version == 0) return "未知";
        uint major = version / 100;
        uint minor = version % 100;
        return major + "." + minor.ToString("00");
    }

    /// <summary>
    /// Returns the Int32 at key, or fallback when the key is missing, is not a number, or does not
    /// fit. For example, 3.5 or 5000000000 make GetInt32 throw and fall back.
    /// </summary>
    private static int JsonInt(JsonElement root, string key, int fallback)
    {
        if (root.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number)
        {
            try { return value.GetInt32(); } catch { }
        }
        return fallback;
    }

    /// <summary>
    /// Builds and posts the full Smooth Motion view: GPU, driver probe, per-game profile and mod
    /// state, and mod package info. _smoothBusy rejects overlapping runs and is cleared in finally.
    /// </summary>
    private async Task RefreshSmoothMotionAsync()
    {
        if (_smoothBusy)
        {
            PostStatus(Lang("Smooth Motion 正在处理，请稍候", "Smooth Motion is busy, please wait"));
            return;
        }
        _smoothBusy = true;
        try
        {
            // Signals loading to the page before the slower probe and reads begin.
            PostJson(new { type = "smoothLoading" });
            GpuInfo gpu = GpuDetector.DetectPrimaryGpu();
            // NVAPI work runs on the thread pool so the UI thread stays free while awaiting.
            var probe = await Task.Run(() => SmoothMotionNvapi.Probe());
            var states = new List<SmoothMotionNvapi.GameState>();
            // The list is copied because the awaits let other handlers change _games in the
            // meantime; states are matched to this copy by index.
            var snapshot = _games.ToList();
            if (probe.Available)
            {
                var refs = new List<SmoothMotionNvapi.GameRef>();
                foreach (var game in snapshot)
                {
                    refs.Add(new SmoothMotionNvapi.GameRef(game.ExePath, game.Name));
                }
                // A failed read leaves states empty and stores its message in probe.Error, so
                // every game entry below carries that error.
                try { states = await Task.Run(() => SmoothMotionNvapi.ReadGames(refs)); }
                catch (Exception stateEx) { probe.Error = stateEx.Message; }
            }
            SmoothMotionModService.ModPackageInfo package = SmoothMotionModService.GetPackageInfo();

            var games = new List<object>();
            int installedCount = 0;
            for (int i = 0; i < snapshot.Count; i++)
            {
                var game = snapshot[i];
                // Results pair with snapshot entries by position. A missing entry yields defaults:
                // no profile, disabled, mask 7, and the probe error.
                var state = i < states.Count ? states[i] : null;
                // Mod status is checked for each game even when NVAPI is unavailable, and
                // installedCount tallies the installed ones.
                SmoothMotionModService.ModGameStatus modStatus = SmoothMotionModService.GetStatus(game.ExePath, gpu.Series);
                if (modStatus.Installed) installedCount++;
                games.Add(new
                {
                    exe = game.ExePath,
                    name = GameDisplayName(game),
                    profileName = state != null ? state.ProfileName : "",
                    profileFound = state != null && state.ProfileFound,
                    enabled = state != null && state.Enabled,
                    apiMask = state != null ? state.ApiMask : 7,
                    error = state != null ? state.Error : (probe.Error ?? ""),
                    installed = modStatus.Installed,
                    conflict = modStatus.Conflict,
                    wrongEngine = modStatus.WrongEngine,
                    engine = modStatus.Engine,
                    expectedEngine = modStatus.ExpectedEngine,
                    modMessage = modStatus.Message,
                    dllPath = modStatus.DllPath
                });
            }

            // Everything goes out in one smoothState message; gpuSupported marks only RTX20 and
            // RTX30 as supported for the mod.
            PostJson(new
            {
                type = "smoothState",
                gpu = new
                {
                    name = gpu.Name,
                    series = gpu.Series,
                    nvidia = gpu.IsNvidia,
                    blackwell = gpu.Series is "RTX40" or "RTX50",
                    rtx20or30 = gpu.Series is "RTX20" or "RTX30"
                },
                driver = new
                {
                    version = FormatDriverVersion(probe.DriverVersion),
                    branch = probe.Branch,
                    available = probe.Available,
                    supported = probe.SmoothMotionSupported,
                    enabled = probe.BaseEnabled,
                    error = probe.Error
                },
                games,
                mod = new
                {
                    ready = package.Ready,
                    anyReady = package.AnyReady,
                    rtx20Ready = package.Rtx20Ready,
                    rtx30Ready = package.Rtx30Ready,
                    rtx20Size = package.Rtx20Size,
                    rtx30Size = package.Rtx30Size,
                    rtx20Sha256 = package.Rtx20Sha256,
                    rtx30Sha256 = package.Rtx30Sha256,
                    rtx20Path = package.Rtx20Path,
                    rtx30Path = package.Rtx30Path,
                    gpuSupported = gpu.Series is "RTX20" or "RTX30",
                    expectedEngine = SmoothMotionModService.EngineForGpu(gpu.Series),
                    error = package.Error,
                    installedCount
                }
            });
        }
        catch (Exception ex)
        {
            // Any failure ends in a single smoothError message instead of a partial state.
            PostJson(new { type = "smoothError", message = ex.Message });
        }
        finally
        {
            _smoothBusy = false;
        }
    }

    /// <summary>
    /// True only when the current identity is in the Administrators role. Any failure counts as not
    /// elevated, which sends an apply that needs rights down the relaunch path.
    /// </summary>
    private static bool IsProcessElevated()
    {
        try
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Relaunches this executable through the runas verb with --smooth-apply-elevated, then reads
    /// the ApplyResult the child writes as JSON to a unique temp file. It returns null only when
    /// the UAC prompt is declined; every other failure becomes a failed ApplyResult carrying the
    /// requested values.
    /// </summary>
    private async Task<SmoothMotionNvapi.ApplyResult?> RunElevatedSmoothApplyAsync(GameInfo game, bool enabled, int apiMask)
    {
        string resultPath = Path.Combine(Path.GetTempPath(), "dfge-smooth-" + Guid.NewGuid().ToString("N") + ".json");
        var psi = new ProcessStartInfo();
        psi.FileName = Application.ExecutablePath;
        psi.WorkingDirectory = AppContext.BaseDirectory;
        // The runas verb works only with ShellExecute; the child is asked to start with a hidden
        // window.
        psi.UseShellExecute = true;
        psi.Verb = "runas";
        psi.WindowStyle = ProcessWindowStyle.Hidden;
        // Embedded double quotes are backslash-escaped so each value stays one quoted argument.
        // The child receives the same result path that is read back below.
        psi.Arguments =
            "--smooth-apply-elevated " +
            "--exe \"" + game.ExePath.Replace("\"", "\\\"") + "\" " +
            "--name \"" + (game.Name ?? "").Replace("\"", "\\\"") + "\" " +
            "--enabled " + (enabled ? "1" : "0") + " " +
            "--apis " + apiMask + " " +
            "--result \"" + resultPath.Replace("\"", "\\\"") + "\"";
        try
        {
            using Process? process = Process.Start(psi);
            // Process.Start can return null under ShellExecute when no new process is started.
            if (process == null)
            {
                return new SmoothMotionNvapi.ApplyResult { Success = false, Enabled = enabled, ApiMask = apiMask, Error = "无法启动管理员权限进程" };
            }
            // The result is checked only after the child exits; a missing file is the only sign
            // that it wrote nothing.
            await process.WaitForExitAsync();
            if (!File.Exists(resultPath))
            {
                return new SmoothMotionNvapi.ApplyResult { Success = false, Enabled = enabled, ApiMask = apiMask, Error = "管理员权限进程没有返回结果" };
            }
            string json = await File.ReadAllTextAsync(resultPath);
            // IncludeFields lets public fields be deserialized as well as properties.
            var result = JsonSerializer.Deserialize<SmoothMotionNvapi.ApplyResult>(json, new JsonSerializerOptions { IncludeFields = true });
            return result ?? new SmoothMotionNvapi.ApplyResult { Success = false, Enabled = enabled, ApiMask = apiMask, Error = "管理员权限进程返回了空结果" };
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return null; // UAC cancelled
        }
        catch (Exception ex)
        {
            return new SmoothMotionNvapi.ApplyResult { Success = false, Enabled = enabled, ApiMask = apiMask, Error = ex.Message };
        }
        finally
        {
            // The result file is removed whether or not it was read, and delete errors are
            // ignored.
            try { if (File.Exists(resultPath)) File.Delete(resultPath); } catch { }
        }
    }

    /// <summary>
    /// Uses the same relaunch-and-read scheme as RunElevatedSmoothApplyAsync, but with
    /// --smooth-reset-elevated and no state or mask. Its failed results therefore carry only
    /// Success false and an error.
    /// </summary>
    private async Task<SmoothMotionNvapi.ApplyResult?> RunElevatedSmoothResetAsync(GameInfo game)
    {
        string resultPath = Path.Combine(Path.GetTempPath(), "dfge-smooth-" + Guid.NewGuid().ToString("N") + ".json");
        var psi = new ProcessStartInfo();
        psi.FileName = Application.ExecutablePath;
        psi.WorkingDirectory = AppContext.BaseDirectory;
        psi.UseShellExecute = true;
        psi.Verb = "runas";
        psi.WindowStyle = ProcessWindowStyle.Hidden;
        psi.Arguments =
            "--smooth-reset-elevated " +
            "--exe \"" + game.ExePath.Replace("\"", "\\\"") + "\" " +
            "--name \"" + (game.Name ?? "").Replace("\"", "\\\"") + "\" " +
            "--result \"" + resultPath.Replace("\"", "\\\"") + "\"";
        try
        {
            using Process? process = Process.Start(psi);
            if (process == null)
            {
                return new SmoothMotionNvapi.ApplyResult { Success = false, Error = "无法启动管理员权限进程" };
            }
            await process.WaitForExitAsync();
            if (!File.Exists(resultPath))
            {
                return new SmoothMotionNvapi.ApplyResult { Success = false, Error = "管理员权限进程没有返回结果" };
            }
            string json = await File.ReadAllTextAsync(resultPath);
            var result = JsonSerializer.Deserialize<SmoothMotionNvapi.ApplyResult>(json, new JsonSerializerOptions { IncludeFields = true });
            return result ?? new SmoothMotionNvapi.ApplyResult { Success = false, Error = "管理员权限进程返回了空结果" };
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { return null; }
        catch (Exception ex) { return new SmoothMotionNvapi.ApplyResult { Success = false, Error = ex.Message }; }
        finally { try { if (File.Exists(resultPath)) File.Delete(resultPath); } catch { } }
    }

    private async Task ApplySmoothMotionAsync(JsonElement root)
    {
        if (_smoothBusy)
        {
            PostStatus(Lang("Smooth Motion 正在处理，请稍候", "Smooth Motion is busy, please wait"));
            return;
        }
        string exe = root.TryGetProperty("exe", out var e) ? e.GetString() ?? "" : "";
        // Only a JSON true enables; a missing field, a string or a number all read as false.
        bool enabled = root.TryGetProperty("enabled", out var enabledEl) && (enabledEl.ValueKind == JsonValueKind.True || enabledEl.ValueKind == JsonValueKind.False) && enabledEl.GetBoolean();
        int apiMask = JsonInt(root, "apis", 7);
        // Zero or negative masks fall back to 7, as do missing or unparsable ones.
        if (apiMask <= 0) apiMask = 7;
        GameInfo? game = null;
        foreach (var candidate in _games)
        {
            // Both paths go through Norm before the comparison, and the first match wins.
            if (Norm(candidate.ExePath) == Norm(exe))
            {
                game = candidate;
                break;
            }
        }
        if (game == null)
        {
            PostStatus(Lang("找不到这个游戏，请刷新列表后重试", "Game not found, refresh the list and try again"));
            return;
        }

        // The busy flag is set only after validation, so the early returns above never leave it
        // set.
        _smoothBusy = true;
        SmoothMotionNvapi.ApplyResult result;
        try
        {
            // Elevation is requested only when enabling with a mask other than 7 from a non-admin
            // process. Disabling, or keeping mask 7, always uses the in-process Apply.
            if (enabled && apiMask != 7 && !IsProcessElevated())
            {
                var elevated = await RunElevatedSmoothApplyAsync(game, enabled, apiMask);
                // A null result means the UAC prompt was declined; the target field ties the error
                // to this game's exe.
                if (elevated == null)
                {
                    PostJson(new { type = "smoothError", message = Lang("写入 APIs 需要管理员权限，已取消。请重新选择并在 UAC 提示里点击“是”。", "Administrator permission is required to write Enabled APIs. Select again and choose Yes in the UAC prompt."), target = game.ExePath });
                    PostStatus(Lang("Smooth Motion 未写入：需要管理员权限", "Smooth Motion not written: administrator permission required"));
                    return;
                }
                result = elevated;
            }
            else
            {
                result = await Task.Run(() => SmoothMotionNvapi.Apply(game.ExePath, game.Name, enabled, apiMask));
            }
        }
        catch (Exception ex)
        {
            // An exception becomes a failed result so the reporting below still runs.
            result = new SmoothMotionNvapi.ApplyResult { Error = ex.Message };
        }
        finally
        {
            // The flag is cleared before the refresh below, which would otherwise see _smoothBusy
            // set and return with the busy status.
            _smoothBusy = false;
        }
        if (result.Success)
        {
            string msg = (enabled ? Lang("Smooth Motion 已开启：" + result.ProfileName, "Smooth Motion enabled: " + result.ProfileName) : Lang("Smooth Motion 已关闭：" + result.ProfileName, "Smooth Motion disabled: " + result.ProfileName));
            // A warning on a successful apply is appended after a separator rather than treated as
            // a failure.
            if (!string.IsNullOrWhiteSpace(result.Warning)) msg += " · " + result.Warning;
            PostStatus(msg);
            // Re-reads the whole Smooth Motion state so the page reflects what was actually
            // written.
            await RefreshSmoothMotionAsync();
        }
        else
        {
            string err = result.Error ?? "";
            // Error texts containing -175 or -137 get an extra hint about administrator rights.
            // -175 is checked first, so a text containing both gets only that hint.
            if (err.Contains("-175"))
            {
                err += Lang("。请右键以管理员身份运行本软件后重试。",
                    ". Right-click the app and run as administrator, then retry.");
            }
            else if (err.Contains("-137"))
            {
                err += Lang("。写入 Enabled APIs 需要管理员权限。",
                    ". Administrator permission is required to write Enabled APIs.");
            }
            // Failures are sent both as a smoothError tied to the game and as a status line.
            PostJson(new { type = "smoothError", message = err, target = game.ExePath });
            PostStatus(Lang("Smooth Motion 写入失败：" + err, "Smooth Motion write failed: " + err));
        }
    }

}
