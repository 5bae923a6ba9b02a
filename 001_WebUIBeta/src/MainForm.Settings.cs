/*
 * Handles the settings, game-list, backup, SM86 config and log-export commands from the web page,
 * and replies to the page through PostSettings, PostStatus, PushGames and PostJson. Most commands
 * arrive as a JsonElement and read their fields with TryGetProperty, so a missing field becomes ""
 * or a default instead of throwing. Long jobs (scan, status refresh, SM86 save) set the shared
 * _busy flag so a second request is dropped or waits, and each clears it when done. Changes to
 * settings or to _games are saved first and then pushed to the page, so the page never shows
 * unsaved state.
 */
using DLSSFrameGenEnabler_WinUI3.Models;
using DLSSFrameGenEnabler_WinUI3.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WebUI.Beta;

/// <summary>WebUI 测试版主窗体——与 WinUI 版共用全部业务逻辑，只替换界面。</summary>
public partial class MainForm : Form
{
    private static int CompareVersion(string a, string b)
    {
        // Missing parts count as zero, so "2.0" and "2" compare equal; "1.2.10" against "1.2.9"
        // gives [1,2,10] vs [1,2,9] and returns 1 at the third part.
        int[] aa = ParseVersionParts(a);
        int[] bb = ParseVersionParts(b);
        int count = Math.Max(aa.Length, bb.Length);
        for (int i = 0; i < count; i++)
        {
            int left = i < aa.Length ? aa[i] : 0;
            int right = i < bb.Length ? bb[i] : 0;
            if (left != right)
            {
                return left > right ? 1 : -1;
            }
        }

        return 0;
    }

    /// <summary>
    /// Turns release-note markdown or HTML into plain text capped at 12000 characters. Image syntax
    /// is stripped before the link rule runs, because the link rule would otherwise turn
    /// "![alt](x)" into "!alt".
    /// </summary>
    private static string CleanReleaseNotes(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return "";
        }

        var s = body!;
        s = Regex.Replace(s, "<img[^>]*>", "", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"!\[[^\]]*\]\([^)]*\)", "");
        // Keeps only the link text: "[notes](x)" becomes "notes".
        s = Regex.Replace(s, @"\[([^\]]+)\]\([^)]*\)", "$1");
        s = Regex.Replace(s, "<[^>]+>", "");
        // Line endings are unified before blank lines are collapsed, so "\r\n\r\n\r\n" is also cut
        // down to one empty line.
        s = s.Replace("\r\n", "\n").Replace('\r', '\n');
        s = Regex.Replace(s, @"\n{3,}", "\n\n");
        s = s.Trim();
        if (s.Length > 12000)
        {
            s = s.Substring(0, 12000).TrimEnd() + "\n…";
        }

        return s;
    }

    /// <summary>
    /// Each run of digits becomes one part and every other character acts as a separator:
    /// "v1.2-beta3" gives [1,2,3], and text with no digits gives an empty array. A digit run too
    /// large for int makes int.Parse throw an OverflowException.
    /// </summary>
    private static int[] ParseVersionParts(string text)
    {
        var parts = new List<int>();
        var current = "";
        foreach (char ch in text)
        {
            if (char.IsDigit(ch))
            {
                current += ch;
            }
            else if (current.Length > 0)
            {
                parts.Add(int.Parse(current));
                current = "";
            }
        }

        if (current.Length > 0)
        {
            parts.Add(int.Parse(current));
        }

        return parts.ToArray();
    }

    /// <summary>
    /// Applies one key/value pair from the page. A value of the wrong JSON kind, or a missing value
    /// (default JsonElement, kind Undefined), leaves that setting unchanged. Even an unknown or
    /// empty key still saves, reapplies the theme and reposts settings.
    /// </summary>
    private void SetSetting(JsonElement root)
    {
        var key = root.TryGetProperty("key", out var keyEl) ? keyEl.GetString() ?? "" : "";
        var value = root.TryGetProperty("value", out var valEl) ? valEl : default;
        switch (key)
        {
            case "dark":
                if (value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    _settings.DarkMode = value.GetBoolean();
                }
                break;
            case "anim":
                if (value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    _settings.EnableAnimation = value.GetBoolean();
                    ApplyNativeWindowTransitions();
                }
                break;
            case "backdrop":
                if (value.ValueKind == JsonValueKind.Number)
                {
                    // GetInt32 throws a FormatException if the number has a fraction or does not
                    // fit an int.
                    _settings.BackdropType = value.GetInt32();
                }
                break;
            case "language":
                if (value.ValueKind == JsonValueKind.Number)
                {
                    _settings.Language = value.GetInt32();
                    Translator.CurrentLanguage = (AppLanguage)_settings.Language;
                    CaptureHostService.SyncMenuLanguage();
                    // 测试版标题跟随界面语言
                    Text = Translator.IsEnglish ? "Frame Gen + DLSS5 Enabler" : "多帧生成+DLSS5开启工具";
                    PushGames();
                }
                break;
            case "fontSize":
                if (value.ValueKind == JsonValueKind.Number)
                {
                    int fs = value.GetInt32();
                    // Clamped to 0..2: 5 becomes 2, -1 becomes 0.
                    _settings.FontSize = fs < 0 ? 0 : fs > 2 ? 2 : fs;
                }
                break;
            case "hsfLanguage":
                if (value.ValueKind == JsonValueKind.Number)
                {
                    int hl = value.GetInt32();
                    _settings.HsfMenuLanguage = hl < 0 ? 0 : hl > 2 ? 2 : hl;
                }
                break;
            case "startupDialog":
                if (value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    _settings.ShowStartupDialog = value.GetBoolean();
                }
                break;
            case "rememberGames":
                if (value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    _settings.RememberGames = value.GetBoolean();
                    // Turning this off empties the in-memory list and saves the empty list, so the
                    // games are gone after a restart as well. Turning it on only saves the current
                    // list.
                    if (!_settings.RememberGames)
                    {
                        _games.Clear();
                        SaveGames();
                        PushGames();
                    }
                    else
                    {
                        SaveGames();
                    }
                }
                break;
            case "autoUpdate":
                if (value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    _settings.AutoCheckUpdate = value.GetBoolean();
                }
                break;
            case "gpu":
                // Any non-string value clears the selection to "".
                _settings.SelectedGpuName = value.ValueKind == JsonValueKind.String ? (value.GetString() ?? "") : "";
                break;
        }
        _settings.Save();
        ApplyWindowTheme();
        PostSettings();
        // Runs after PostSettings so the page already has the new language when the game list
        // comes back.
        if (key == "language")
        {
            PushGames();
        }
        if (key is "language" or "hsfLanguage")
        {
            // Not awaited: the settings reply does not wait for the refresh.
            _ = RefreshHsfAsync();
        }
    }

    /// <summary>
    /// Copies the chosen image into the app's ApplicationData folder under the fixed base name
    /// "wallpaper" plus the lowercased extension. A new pick with the same extension overwrites the
    /// old copy. BackdropType 4 is set together with the path, and ResetWallpaper puts back 0 and
    /// "".
    /// </summary>
    private void PickWallpaper()
    {
        try
        {
            using var dlg = new OpenFileDialog();
            dlg.Title = Lang("选择壁纸图片", "Select wallpaper image");
            dlg.Filter = "图片 / Images|*.jpg;*.jpeg;*.png;*.bmp;*.webp";
            if (dlg.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DLSSFrameGenEnabler");
            Directory.CreateDirectory(folder);
            string saved = Path.Combine(folder, "wallpaper" + Path.GetExtension(dlg.FileName).ToLowerInvariant());
            File.Copy(dlg.FileName, saved, true);
            _settings.CustomWallpaperPath = saved;
            _settings.BackdropType = 4;
            _settings.Save();
            ApplyWindowTheme();
            PostSettings();
        }
        catch (Exception ex)
        {
            // Dialog, IO and copy errors (for example, a file that cannot be read) are all
            // reported to the page, and the settings stay as they were.
            PostStatus(Lang("设置壁纸失败：" + ex.Message, "Failed to set wallpaper: " + ex.Message));
        }
    }

    private void ResetWallpaper()
    {
        _settings.CustomWallpaperPath = "";
        _settings.BackdropType = 0;
        _settings.Save();
        ApplyWindowTheme();
        PostSettings();
    }

    private void OpenUrl(JsonElement root)
    {
        var url = root.TryGetProperty("url", out var urlEl) ? urlEl.GetString() ?? "" : "";
        OpenUrl(url);
    }

    /// <summary>
    /// Only http and https URLs are opened, through the shell's default handler. Other schemes are
    /// ignored without a message. A relative or malformed string makes new Uri throw, and that is
    /// only logged.
    /// </summary>
    private void OpenUrl(string url)
    {
        if (url.Length == 0)
        {
            return;
        }

        try
        {
            var uri = new Uri(url);
            if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            {
                Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            WriteLog("OpenUrl FAILED: " + ex.Message);
        }
    }

    private void OpenBackup()
    {
        try
        {
            // Created first so explorer always has a folder to open; the path is quoted so spaces
            // survive as one argument.
            Directory.CreateDirectory(BackupDir);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + BackupDir + "\"") { UseShellExecute = true });
            PostSettings();
        }
        catch (Exception ex)
        {
            PostStatus(Lang("打开备份目录失败：" + ex.Message, "Failed to open backup folder: " + ex.Message));
        }
    }

    /// <summary>
    /// Deletes the named subfolders of BackupDir and reports how many were removed. An error stops
    /// the remaining deletions, but the count so far is still posted.
    /// </summary>
    private void DeleteBackups(JsonElement root)
    {
        string baseDir = Path.GetFullPath(BackupDir);
        int deleted = 0;
        try
        {
            if (root.TryGetProperty("dirs", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var d in arr.EnumerateArray())
                {
                    string name = d.GetString() ?? "";
                    if (name.Length == 0)
                    {
                        continue;
                    }

                    // The guard below compares against baseDir plus a separator. "..\\x" resolves
                    // outside the root and is skipped, and "." resolves to the root itself, which
                    // lacks the trailing separator, so it is skipped too.
                    string full = Path.GetFullPath(Path.Combine(baseDir, name));
                    // 只允许删除备份根目录下的子目录，防路径穿越
                    if (!full.StartsWith(baseDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Names that do not exist are skipped without counting.
                    if (Directory.Exists(full))
                    {
                        Directory.Delete(full, true);
                        deleted++;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog("DeleteBackups FAILED: " + ex.Message);
        }

        PostSettings();
        PostStatus(Lang($"已删除 {deleted} 个备份", $"Deleted {deleted} backup(s)"));
    }

    /// <summary>
    /// Linear search comparing Norm of both paths; returns the first match, or null when nothing
    /// matches.
    /// </summary>
    private GameInfo? FindGame(string exe)
    {
        foreach (var g in _games)
        {
            if (Norm(g.ExePath) == Norm(exe))
            {
                return g;
            }
        }

        return null;
    }

    /// <summary>
    /// Reads the game's dlssg_sm86.ini and sends the page a normalized set of values with defaults
    /// filled in, plus the proxy DLL detected in the game folder.
    /// </summary>
    private async Task OpenSm86ConfigAsync(GameInfo game)
    {
        string gameDir = Path.GetDirectoryName(game.ExePath) ?? "";
        string iniPath = SM86IniConfig.GetPath(gameDir);
        if (!File.Exists(iniPath))
        {
            await ShowChoiceAsync(Lang("找不到配置文件", "Configuration file not found"), Lang("游戏目录里没有 dlssg_sm86.ini，请先重新安装 SM86 方案。", "dlssg_sm86.ini is missing from the game folder. Reinstall the SM86 scheme first."), new List<(string, string, string)> { ("ok", Lang("知道了", "Got it"), "") });
            return;
        }

        var cfg = SM86IniConfig.Read(iniPath);
        // Flags become "1" or "0" (Enabled=5 gives "1"), and levels are clamped to 0..3
        // (Optimized=7 gives "3"). A missing or non-integer entry falls back to the default shown.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["General.Enabled"] = Sm86Int(cfg, "General.Enabled", 1) != 0 ? "1" : "0",
            ["FrameGeneration.Engine"] = Sm86Str(cfg, "FrameGeneration.Engine", "DLSS"),
            ["FrameGeneration.MaxGeneratedFrames"] = Sm86Int(cfg, "FrameGeneration.MaxGeneratedFrames", 3).ToString(),
            ["DLSSG.Optimized"] = Math.Clamp(Sm86Int(cfg, "DLSSG.Optimized", 1), 0, 3).ToString(),
            ["DLSSG.Preset"] = Sm86Str(cfg, "DLSSG.Preset", "A"),
            ["SuperResolution.Mode"] = Sm86Str(cfg, "SuperResolution.Mode", "Off"),
            ["Logging.Level"] = Math.Clamp(Sm86Int(cfg, "Logging.Level", 1), 0, 3).ToString(),
            ["Logging.FrameTiming"] = Sm86Int(cfg, "Logging.FrameTiming", 0) != 0 ? "1" : "0",
            ["XeSSFG.FlowResolution"] = Sm86Str(cfg, "XeSSFG.FlowResolution", "Middle"),
            ["XeSSFG.UseHudless"] = Sm86Str(cfg, "XeSSFG.UseHudless", "Auto"),
        };
        PostJson(new
        {
            action = "sm86data",
            exe = game.ExePath,
            name = game.Name,
            proxy = FilePatcher.DetectSm86Proxy(gameDir),
            values,
        });
    }

    /// <summary>
    /// Writes the page's SM86 values back into the ini, and first switches the proxy DLL if the
    /// page asks for a different one. _busy is cleared in finally, so the early returns inside the
    /// try also release it.
    /// </summary>
    private void SaveSm86(JsonElement root)
    {
        string exe = root.TryGetProperty("exe", out var e) ? e.GetString() ?? "" : "";
        GameInfo? game = FindGame(exe);
        if (game == null)
        {
            PostStatus("找不到这个游戏");
            return;
        }

        string gameDir = Path.GetDirectoryName(game.ExePath) ?? "";
        string iniPath = SM86IniConfig.GetPath(gameDir);
        if (!File.Exists(iniPath))
        {
            PostStatus("找不到 dlssg_sm86.ini，请先重新安装 SM86 方案");
            return;
        }

        _busy = true;
        try
        {
            string proxy = root.TryGetProperty("proxy", out var p) ? p.GetString() ?? "" : "";
            // The proxy is switched only when one is given and it differs from the detected one
            // (case-insensitive). If the switch fails, the ini is not touched.
            if (!string.IsNullOrEmpty(proxy) && !proxy.Equals(FilePatcher.DetectSm86Proxy(gameDir), StringComparison.OrdinalIgnoreCase) && !FilePatcher.SwitchSm86Proxy(gameDir, proxy, out var proxyMessage))
            {
                PostStatus("切换代理 DLL 失败：" + proxyMessage);
                return;
            }

            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (root.TryGetProperty("values", out var valuesEl) && valuesEl.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in valuesEl.EnumerateObject())
                {
                    // Non-string JSON values are written using their JSON text, so the number 3
                    // becomes "3".
                    values[prop.Name] = prop.Value.ValueKind == JsonValueKind.String ? (prop.Value.GetString() ?? "") : prop.Value.ToString();
                }
            }

            // The .bak copy is overwritten on every save and always holds the file as it was just
            // before this Apply.
            File.Copy(iniPath, iniPath + ".bak", true);
            SM86IniConfig.Apply(iniPath, values);
            PostStatus("SM86 配置已保存，请完全退出游戏后重新启动");
        }
        catch (Exception ex)
        {
            PostStatus("保存失败：" + ex.Message);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Overwrites the game's ini from the copy shipped under the app's Patches folder, and reports
    /// whether that copy was found.
    /// </summary>
    private void ResetSm86(JsonElement root)
    {
        string exe = root.TryGetProperty("exe", out var e) ? e.GetString() ?? "" : "";
        GameInfo? game = FindGame(exe);
        if (game == null)
        {
            PostStatus("找不到这个游戏");
            return;
        }

        string gameDir = Path.GetDirectoryName(game.ExePath) ?? "";
        string iniPath = SM86IniConfig.GetPath(gameDir);
        string freshDir = Path.Combine(AppContext.BaseDirectory, "Patches", "SM86多帧生成");
        bool ok = SM86IniConfig.RestoreDefault(iniPath, freshDir);
        PostStatus(ok ? "已恢复出厂 dlssg_sm86.ini，请完全退出游戏后重新启动" : "未找到出厂 ini 文件，请重新安装 SM86 方案");
    }

    private static int Sm86Int(Dictionary<string, string> cfg, string key, int fallback)
    {
        // Both a missing key and a non-integer value such as "2.5" give the fallback.
        return cfg.TryGetValue(key, out var v) && int.TryParse(v, out var n) ? n : fallback;
    }

    private static string Sm86Str(Dictionary<string, string> cfg, string key, string fallback)
    {
        // An empty string counts as missing.
        return cfg.TryGetValue(key, out var v) && v.Length > 0 ? v : fallback;
    }

    /// <summary>
    /// Sends a fixed sm86data payload with an empty exe after a 900 ms delay, mirroring the
    /// defaults used in OpenSm86ConfigAsync.
    /// </summary>
    private async Task DemoSm86Async()
    {
        await Task.Delay(900);
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["General.Enabled"] = "1",
            ["FrameGeneration.Engine"] = "DLSS",
            ["FrameGeneration.MaxGeneratedFrames"] = "3",
            ["DLSSG.Optimized"] = "1",
            ["DLSSG.Preset"] = "A",
            ["SuperResolution.Mode"] = "Off",
            ["Logging.Level"] = "1",
            ["Logging.FrameTiming"] = "0",
            ["XeSSFG.FlowResolution"] = "Middle",
            ["XeSSFG.UseHudless"] = "Auto",
        };
        PostJson(new
        {
            action = "sm86data",
            exe = "",
            name = Lang("影之刃零 · PBZ", "Phantom Blade Zero · PBZ"),
            proxy = "version.dll",
            values,
        });
    }

    // ---――――― 演示流程：模拟「检测进程」弹窗 ――――――----

    private async Task DemoDetectAsync()
    {
        await Task.Delay(900);

        // 探针：本机真实会被枚举出来的候选数量 + 前几个样例（仅写日志，不影响界面）
        try
        {
            // Real process enumeration is only logged (count and up to five entries). An exception
            // here is logged and does not stop the demo dialog.
            var real = ProcessDetector.GetRunningGames();
            WriteLog("detect demo: real candidates=" + real.Count);
            for (int i = 0; i < real.Count && i < 5; i++)
            {
                WriteLog("  " + real[i].ProcessName + " | " + real[i].ExePath + " | icon=" + (real[i].IconDataUrl.Length > 0).ToString());
            }
        }
        catch (Exception probeEx)
        {
            WriteLog("detect demo err: " + probeEx.Message);
        }

        // 演示用图标：取测试版自身 exe 的真实图标
        string iconB64 = ProcessDetector.GetExeIconDataUrl(Application.ExecutablePath);
        WriteLog("demo detect icon base64 len=" + iconB64.Length);

        // Each game option reuses the running exe's own icon; the "cancel" entry has none.
        var options = new List<DialogOption>
        {
            new() { Value = "i0", Label = Lang("影之刃零", "Phantom Blade Zero"), Desc = "Phantom Blade Zero  ·  PBZ-Win64-Shipping.exe  ·  4821 MB", Icon = iconB64 },
            new() { Value = "i1", Label = Lang("鸣潮", "Wuthering Waves"), Desc = "Wuthering Waves  ·  Client-Win64-Shipping.exe  ·  3106 MB", Icon = iconB64 },
            new() { Value = "i2", Label = Lang("明末：渊虚之羽", "Wuchang: Fallen Feathers"), Desc = "Wuchang: Fallen Feathers  ·  Wuchang-Win64-Shipping.exe  ·  2744 MB", Icon = iconB64 },
            new() { Value = "cancel", Label = Lang("先不添加", "Don't add"), Desc = Lang("不会修改列表", "The list will not be changed") },
        };
        // The choice is not used, so the list never changes from this dialog.
        await ShowDialogAsync(Lang("检测到 3 个运行中的程序", "3 running programs detected"), Lang("选择要添加进列表的游戏（按游戏特征和内存排序）：", "Select games to add to the list (sorted by game traits and memory):"), options);
    }

    /// <summary>
    /// Scans all supported launchers on a thread pool thread, removes duplicates within the scan
    /// results, then appends only the games not already in _games. A second call while _busy is set
    /// returns at once.
    /// </summary>
    private async Task RunScanAsync()
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        PostStatus("正在扫描 Steam / Epic / GOG / Ubisoft 游戏库…");
        // Obsolete entries are dropped before scanning, so a failed scan still leaves them removed
        // in memory, though not saved.
        _games.RemoveAll(IsObsoleteGameEntry);
        List<GameInfo> found;
        try
        {
            found = await Task.Run(() =>
            {
                var scanned = GameScanner.ScanSteamGames();
                scanned.AddRange(GameScanner.ScanEpicGames());
                scanned.AddRange(GameScanner.ScanGOGGames());
                scanned.AddRange(GameScanner.ScanUbisoftGames());
                var dedup = new List<GameInfo>();
                var guard = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var game in scanned)
                {
                    // Both the install folder and the exe path are keys, lowercased with trailing
                    // slashes trimmed; a game is kept only if neither key was seen, so the first
                    // launcher to report a folder wins.
                    string key = game.GamePath.TrimEnd('\\', '/').ToLowerInvariant();
                    string exeKey = string.IsNullOrEmpty(game.ExePath) ? "" : game.ExePath.TrimEnd('\\', '/').ToLowerInvariant();
                    if (!guard.Contains(key) && (string.IsNullOrEmpty(exeKey) || !guard.Contains(exeKey)))
                    {
                        guard.Add(key);
                        if (!string.IsNullOrEmpty(exeKey))
                        {
                            guard.Add(exeKey);
                        }

                        dedup.Add(game);
                    }
                }

                // Checks two fixed install folders for the PBZ exe and adds an entry for the first
                // folder where it exists. The loop breaks either way once an existing exe is
                // found, so at most one entry is added.
                foreach (string exe in new[]
                {
                    @"D:\SteamLibrary\steamapps\common\PBZ",
                    @"C:\Program Files (x86)\Steam\steamapps\common\PBZ"
                })
                {
                    string exePath = Path.Combine(exe, "platform", "steam", "PBZ.exe");
                    if (File.Exists(exePath))
                    {
                        string keyA = exe.TrimEnd('\\', '/').ToLowerInvariant();
                        string keyB = exePath.TrimEnd('\\', '/').ToLowerInvariant();
                        if (guard.Contains(keyA) || guard.Contains(keyB))
                        {
                            break;
                        }

                        guard.Add(keyA);
                        guard.Add(keyB);
                        dedup.Add(new GameInfo
                        {
                            Name = Lang("影之刃零", "Phantom Blade Zero"),
                            GamePath = exe,
                            ExePath = exePath,
                            SupportsFrameGen = true,
                        });
                        break;
                    }
                }

                return dedup;
            });
        }
        catch (Exception ex)
        {
            // _busy is cleared here because this path returns before the normal reset below.
            _busy = false;
            PostStatus("扫描失败：" + ex.Message);
            return;
        }

        WriteLog($"scan completed: {found.Count} games found before dedupe");

        int added = 0;
        foreach (var game in found)
        {
            // Entries with a blank GamePath are skipped, and IsDuplicate filters out games already
            // in the list.
            if (!string.IsNullOrWhiteSpace(game.GamePath) && !IsDuplicate(game))
            {
                _games.Add(game);
                added++;
            }
        }

        SaveGames();
        _busy = false;
        PushGames();
        PostStatus($"扫描完成：新增 {added} 个，列表共 {_games.Count} 个游戏");
    }

    // ---――――― 数据操作 ――――――----

    private async Task RefreshStatusAsync()
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        PostStatus("正在刷新补丁状态…");
        // Works on a copy of the list so the background loop is not affected if _games changes on
        // the UI thread. The GameInfo objects themselves are shared, so their flags update in
        // place.
        var snapshot = _games.ToList();
        await Task.Run(() =>
        {
            foreach (var game in snapshot)
            {
                // A failure on one game is swallowed so the others still get checked; that game
                // keeps its previous flags.
                try
                {
                    // Falls back to GamePath when the exe path has no directory part.
                    string exeDir = Path.GetDirectoryName(game.ExePath) ?? game.GamePath;
                    game.FrameGenEnabled = GameScanner.CheckFrameGenEnabled(game.GamePath, exeDir);
                    game.Dlss5Enabled = GameScanner.CheckDLSS5Enabled(game.GamePath, exeDir);
                    game.Dx9Dlss5Enabled = GameScanner.CheckDX9DLSS5Enabled(game.GamePath, exeDir);
                }
                catch
                {
                }
            }
        });
        SaveGames();
        _busy = false;
        PushGames();
        PostStatus($"状态已刷新（共 {_games.Count} 个游戏）");
    }

    /// <summary>
    /// Lets GameScanner find the exe inside the chosen folder, then adds the game unless it is
    /// unrecognized or already listed; each outcome posts its own status.
    /// </summary>
    private void AddFolder()
    {
        using var dlg = new FolderBrowserDialog();
        dlg.Description = Lang("选择游戏文件夹，会自动识别里面的游戏 exe", "Select a game folder; the game exe inside will be detected automatically");
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        var game = GameScanner.AddGameByDirectory(dlg.SelectedPath);
        if (game == null)
        {
            PostStatus("没能在这个文件夹里识别出游戏 exe");
            return;
        }

        if (IsDuplicate(game))
        {
            PostStatus("这个游戏已经在列表里了");
            return;
        }

        _games.Add(game);
        SaveGames();
        PushGames();
        PostStatus("已添加：" + GameDisplayName(game));
    }

    private void AddExe()
    {
        using var dlg = new OpenFileDialog();
        dlg.Title = Lang("选择游戏 exe", "Select game exe");
        dlg.Filter = Lang("游戏程序 (*.exe)|*.exe", "Game executables (*.exe)|*.exe");
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // Same flow as AddFolder, but starting from a chosen exe file.
        var game = GameScanner.AddGameByExe(dlg.FileName, false);
        if (game == null)
        {
            PostStatus("没能识别这个 exe");
            return;
        }

        if (IsDuplicate(game))
        {
            PostStatus("这个游戏已经在列表里了");
            return;
        }

        _games.Add(game);
        SaveGames();
        PushGames();
        PostStatus("已添加：" + GameDisplayName(game));
    }

    /// <summary>
    /// BuildLogZip runs on the calling thread while the progress overlay is shown. The overlay is
    /// hidden before either result dialog opens.
    /// </summary>
    private async Task ExportLogsAsync()
    {
        ShowProgress(Lang("正在打包日志…", "Packaging logs…"));
        string? zip = null;
        string? error = null;
        try
        {
            zip = BuildLogZip();
        }
        catch (Exception ex)
        {
            error = ex.Message;
            WriteLog("ExportLogs FAILED: " + ex);
        }

        HideProgress();
        if (zip != null)
        {
            var ans = await ShowChoiceAsync(Lang("导出日志", "Export Logs"), Lang("日志已导出到桌面：\n" + zip, "Logs exported to Desktop:\n" + zip), new List<(string, string, string)>
            {
                ("open", Lang("打开桌面", "Open Desktop"), ""),
                ("ok", Lang("知道了", "Got it"), ""),
            });
            if (ans == "open")
            {
                try
                {
                    // A failure to launch explorer is ignored; the export itself has already
                    // succeeded.
                    Process.Start("explorer.exe", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                }
                catch
                {
                }
            }
        }
        else
        {
            await ShowChoiceAsync(Lang("导出失败", "Export Failed"), Lang("日志导出失败：" + (error ?? "未知错误"), "Failed to export logs: " + (error ?? "Unknown error")), new List<(string, string, string)>
            {
                ("ok", Lang("知道了", "Got it"), ""),
            });
        }
    }
}
