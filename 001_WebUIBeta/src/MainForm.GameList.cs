/*
 * Builds the view model the web page receives and runs several window chores for the WebView2 host
 * form. PushGames turns each entry in _games into an anonymous object with status text, icon,
 * poster and notes, then posts them all in one "games" message. PostStatus sends status lines,
 * using TranslateStatus to map known Chinese strings to English when English is active. Window
 * dragging, maximizing and the timed resize animation share the _windowMaximized, _windowAnimating
 * and _windowRestoreBounds fields. Closing the form cancels any download, stops the timer and
 * capture host, and disposes the browser.
 */
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using DLSSFrameGenEnabler_WinUI3.Models;
using DLSSFrameGenEnabler_WinUI3.Services;

namespace WebUI.Beta;

public partial class MainForm : Form
{
    /// <summary>
    /// Both game lists live in the same DLSSFrameGenEnabler folder under the roaming AppData
    /// directory, with the beta list under its own file name.
    /// </summary>
    private static readonly string OfficialGamesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DLSSFrameGenEnabler", "games.json");
    private static readonly string BetaGamesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DLSSFrameGenEnabler", "games_webui_beta.json");

    /// <summary>把游戏列表推给网页。</summary>
    private void PushGames()
    {
        var list = new List<object>();
        foreach (var it in _games)
        {
            // The status label is chosen in order of precedence: frame gen plus DLSS5, then frame
            // gen alone, then DLSS5 alone, then DX9 DLSS5. So DX9 DLSS5 is shown only when neither
            // of the others is on.
            bool fg = it.FrameGenEnabled;
            bool dlss5 = it.Dlss5Enabled;
            bool dx9 = it.Dx9Dlss5Enabled;
            string status, tone;
            if (fg && dlss5) { status = Lang("已开启（多帧 + DLSS5）", "Enabled (Frame Gen + DLSS5)"); tone = "on"; }
            else if (fg) { status = Lang("已开启（多帧生成）", "Enabled (Frame Gen)"); tone = "on"; }
            else if (dlss5) { status = Lang("已开启（DLSS5）", "Enabled (DLSS5)"); tone = "on"; }
            else if (dx9) { status = Lang("已开启（DX9 DLSS5）", "Enabled (DX9 DLSS5)"); tone = "on"; }
            else { status = Lang("未开启", "Not Enabled"); tone = "off"; }
            // An empty ExePath gives an empty directory, and then hasSm86 stays false without
            // touching the file system.
            string gd = Path.GetDirectoryName(it.ExePath) ?? "";
            bool sm86 = gd.Length > 0 && File.Exists(SM86IniConfig.GetPath(gd));
            // 备注/标签副行：用户备注 + 标签
            List<string> notes = [];
            // Each non-blank remark or tag adds one part to the note line. With only a remark
            // "fast", note becomes the marker plus "fast". With neither, note is an empty string.
            if (!string.IsNullOrWhiteSpace(it.Remark)) notes.Add("📝 " + it.Remark);
            if (!string.IsNullOrWhiteSpace(it.Tags)) notes.Add("🏷️ " + it.Tags);
            list.Add(new
            {
                name = GameDisplayName(it),
                exe = it.ExePath,
                dir = it.GamePath,
                status,
                tone,
                icon = GetIcon(it.ExePath),
                poster = GamePoster.GetPoster(it),
                note = string.Join("  |  ", notes),
                hasSm86 = sm86,
                supportsFrameGen = it.SupportsFrameGen,
                fgEnabled = fg,
                dlss5Enabled = dlss5,
                fgMode = it.FrameGenMode ?? "",
                remark = it.Remark ?? "",
                tags = it.Tags ?? "",
                gitcVersion = it.GitcVersion,
                gpuSeries = it.GpuSeries
            });
        }
        // The count sent is the number of items built, which equals the number of entries in
        // _games.
        PostJson(new { type = "games", count = list.Count, games = list });
    }

    /// <summary>
    /// Chinese text is posted unchanged. Translation happens only here, at the point of sending.
    /// </summary>
    private void PostStatus(string text) => PostJson(new { type = "status", text = Translator.IsEnglish ? TranslateStatus(text) : text });

    /// <summary>状态行文案英译：进度/结果串集中在这。</summary>
    private static string TranslateStatus(string text)
    {
        // An exact table match is tried before any prefix rule. Each prefix rule cuts off the
        // Chinese prefix by its character length and keeps the rest as the detail. For example,
        // "已添加：Cyberpunk" becomes "Added: Cyberpunk".
        if (StatusEn.TryGetValue(text, out var exact)) return exact;
        if (text.StartsWith("已添加：")) return "Added: " + text[4..];
        if (text.StartsWith("操作失败：")) return "Operation failed: " + text[5..];
        if (text.StartsWith("扫描失败：")) return "Scan failed: " + text[5..];
        if (text.StartsWith("检测失败：")) return "Detection failed: " + text[5..];
        if (text.StartsWith("基础文件安装失败：")) return "Failed to install base files: " + text[9..];
        // The prefix is 12 characters long, counting the two spaces around DLL, so the slice
        // starts right after the full-width colon.
        if (text.StartsWith("切换代理 DLL 失败：")) return "Failed to switch proxy DLL: " + text[12..];
        if (text.StartsWith("保存失败：")) return "Save failed: " + text[5..];
        if (text.StartsWith("打开失败：")) return "Failed to open: " + text[5..];
        if (text.StartsWith("路径不存在：")) return "Path not found: " + text[6..];
        // The counts are taken from the message. For example, "扫描完成：新增 3 个，列表共 12 个游戏" gives "Scan
        // complete: 3 new, 12 games in total.". Text that does not match the pattern falls back to
        // a plain "Scan complete.".
        if (text.StartsWith("扫描完成：")) { var m = Regex.Match(text, "扫描完成：新增 (\\d+) 个，列表共 (\\d+) 个游戏"); return m.Success ? "Scan complete: " + m.Groups[1].Value + " new, " + m.Groups[2].Value + " games in total." : "Scan complete."; }
        if (text.StartsWith("状态已刷新")) { var m = Regex.Match(text, "状态已刷新（共 (\\d+) 个游戏）"); return m.Success ? "Status refreshed (" + m.Groups[1].Value + " games)." : "Status refreshed."; }
        // Any text with this prefix that also contains the success phrase is replaced by one fixed
        // sentence. The version number in the original text is dropped.
        if (text.StartsWith("GITC DLSS5 ") && text.Contains("安装成功")) return "GITC DLSS5 installed. Press Home in game and enable NR manually (off by default).";
        // Text that matches no entry and no rule is returned untranslated.
        return text;
    }

    // 状态串英译表
    private static readonly Dictionary<string, string> StatusEn = new()
    {
        ["还有操作正在进行，请稍候再试"] = "Another operation is in progress, please wait.",
        ["找不到这个游戏，请刷新状态后重试"] = "Game not found, refresh the status and try again.",
        ["这个游戏不支持多帧生成：目录里没有检测到 DLSS / 帧生成特征"] = "This game does not support frame generation: no DLSS / frame-gen signature found.",
        ["多帧生成已还原"] = "Frame generation restored.",
        ["还原失败，可能没有找到备份记录"] = "Restore failed, no backup record found.",
        ["经典多帧生成安装完成"] = "Classic frame generation installed.",
        ["安装失败，请检查游戏目录权限"] = "Installation failed, check folder permissions.",
        ["MFG 多帧生成安装完成"] = "MFG frame generation installed.",
        ["SM86 多帧生成安装完成，可在下方「配置多帧生成」调整参数"] = "SM86 frame generation installed. Use \"Configure\" below to tune it.",
        ["DLSS5 已还原"] = "DLSS5 restored.",
        ["DLSS NR 模型安装失败"] = "Failed to install the DLSS NR model.",
        ["已还原，状态已重新检测"] = "Restored, status re-checked.",
        ["添加失败，这个 exe 没能识别成游戏"] = "Failed to add: this exe was not recognized as a game.",
        ["这个游戏已经在列表里了"] = "This game is already in the list.",
        ["日志文件还不存在，先运行一次再来看"] = "Log file does not exist yet, run the app once first.",
        ["找不到这个游戏"] = "Game not found.",
        ["找不到 dlssg_sm86.ini，请先重新安装 SM86 方案"] = "dlssg_sm86.ini not found, reinstall the SM86 scheme first.",
        ["SM86 配置已保存，请完全退出游戏后重新启动"] = "SM86 configuration saved. Fully exit the game and relaunch.",
        ["已恢复出厂 dlssg_sm86.ini，请完全退出游戏后重新启动"] = "Factory dlssg_sm86.ini restored. Fully exit the game and relaunch.",
        ["未找到出厂 ini 文件，请重新安装 SM86 方案"] = "Factory ini not found, reinstall the SM86 scheme.",
        ["正在扫描 Steam / Epic / GOG / Ubisoft 游戏库…"] = "Scanning Steam / Epic / GOG / Ubisoft libraries…",
        ["正在刷新补丁状态…"] = "Refreshing patch status…",
        ["没能在这个文件夹里识别出游戏 exe"] = "No game exe was recognized in this folder.",
        ["没能识别这个 exe"] = "This exe was not recognized.",
        ["列表已清空"] = "List cleared."
    };

    private string GetIcon(string exe)
    {
        if (string.IsNullOrWhiteSpace(exe)) return "";
        // The result is cached per exe path, including an empty result, so IconExtractor runs at
        // most once for each path while the cache holds it.
        if (_iconCache.TryGetValue(exe, out var cached)) return cached;
        string url = IconExtractor.GetDataUrl(exe, 0);
        _iconCache[exe] = url;
        return url;
    }

    /// <summary>选项弹窗选项（value/label/desc/icon）。</summary>
    private sealed class DialogOption
    {
        public string Value { get; set; } = "";
        public string Label { get; set; } = "";
        public string Desc { get; set; } = "";
        public string Icon { get; set; } = "";
    }

    /// <summary>
    /// The state of the current release-type download, kept in _downloadJob. Cancelling sets
    /// Cancelled, clears Paused, cancels ReadCts and then awaits Task.
    /// </summary>
    private sealed class DownloadJob
    {
        public string Id { get; set; } = "release";
        public string Kind { get; set; } = "release";
        public string FileName { get; set; } = "";
        public string DownloadUrl { get; set; } = "";
        public string TargetPath { get; set; } = "";
        public string PartialPath { get; set; } = "";
        public long TotalBytes { get; set; }
        public long DownloadedBytes { get; set; }
        public bool Paused { get; set; }
        public bool Cancelled { get; set; }
        public bool Completed { get; set; }
        public CancellationTokenSource? ReadCts { get; set; }
        public Task? Task { get; set; }
        public string ReleaseVersion { get; set; } = "";
        public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    }

    private sealed class LaunchPadDownloadJob
    {
        public string Id { get; set; } = "";
        public string GameExe { get; set; } = "";
        public string GameName { get; set; } = "";
        public string FileName { get; set; } = "";
        public string TargetPath { get; set; } = "";
        public long TotalBytes { get; set; }
        public long DownloadedBytes { get; set; }
        public bool Cancelled { get; set; }
        public bool Completed { get; set; }
        public DateTime StartedAt { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Each job creates its own token source, which cannot be replaced later.
        /// </summary>
        public CancellationTokenSource Cts { get; } = new();
    }

    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    private async Task CancelAndWaitDownloadAsync(string id)
    {
        try
        {
            // Ids with this prefix, in any letter case, belong to launch-pad downloads and are
            // handled on their own. All other ids target the single _downloadJob.
            if (id.StartsWith("hsf-launchpad:", StringComparison.OrdinalIgnoreCase))
            {
                CancelHsfLaunchPadDownload(id);
                return;
            }

            var job = _downloadJob;
            if (job == null) return;
            job.Cancelled = true;
            job.Paused = false;
            // The read is cancelled first so that the awaited Task can finish. Errors thrown while
            // cancelling or awaiting are swallowed.
            try { job.ReadCts?.Cancel(); } catch { }
            if (job.Task != null && !job.Task.IsCompleted)
            {
                // ConfigureAwait(true) brings the code back to the UI context, so finalization
                // runs on the form's thread.
                try { await job.Task.ConfigureAwait(true); } catch { }
            }
            // The job is finalized only if it is still the current one. If a new download replaced
            // it during the await, that new job is left alone.
            if (ReferenceEquals(_downloadJob, job)) FinalizeCancelledDownload(job);
        }
        catch { }
    }

    private async Task ScanThenSnapAsync()
    {
        // The snapshot is taken only after the scan has finished, so the captured page includes
        // the scanned games.
        await RunScanAsync();
        await SnapAsync();
    }

    // ---- Command-line preview mode: capture main screen, save PNG, exit ----
    private async Task SnapAsync()
    {
        try
        {
            await Task.Delay(8000);   // 等页面加载与进场动画完成再截图
            var outPath = Path.Combine(AppContext.BaseDirectory, "预览_主界面.png");
            using (var fs = File.Create(outPath))
                await _web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
            WriteLog("snapshot saved: " + outPath);
        }
        catch (Exception ex) { WriteLog("Snapshot FAILED: " + ex.Message); }
        // The form closes whether or not the capture succeeded, which ends this preview run.
        Close();
    }

    private void BeginDragMove()
    {
        // Dragging is ignored while the window fills the screen or is animating, so the saved
        // restore bounds are not disturbed.
        if (_windowMaximized || _windowAnimating || WindowState == FormWindowState.Maximized) return;
        try { WriteLog("drag start"); } catch { }
        ReleaseCapture();
        SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
    }

    private void ToggleMaximize()
    {
        // A toggle during an animation is dropped rather than queued.
        if (_windowAnimating) return;
        if (!_settings.EnableAnimation)
        {
            // Without animation there are three cases: a real Maximized state goes back to Normal,
            // the self-managed maximize restores the saved bounds, and otherwise the bounds are
            // saved and the window is sized to the screen's working area.
            if (WindowState == FormWindowState.Maximized) { WindowState = FormWindowState.Normal; _windowMaximized = false; return; }
            if (_windowMaximized) { Bounds = _windowRestoreBounds; _windowMaximized = false; return; }
            _windowRestoreBounds = Bounds;
            Bounds = Screen.FromControl(this).WorkingArea;
            _windowMaximized = true;
            return;
        }
        // In the animated path a window maximized by the system is treated like the self-managed
        // state, and its RestoreBounds becomes the target.
        if (WindowState == FormWindowState.Maximized)
        {
            _windowMaximized = true;
            _windowRestoreBounds = RestoreBounds;
        }
        if (_windowMaximized)
        {
            AnimateWindowTo(_windowRestoreBounds, false);
            return;
        }
        _windowRestoreBounds = Bounds;
        AnimateWindowTo(Screen.FromControl(this).WorkingArea, true);
    }

    private void AnimateWindowTo(Rectangle target, bool toMaximized)
    {
        // The window is forced to Normal so that setting Bounds on each tick takes effect.
        if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
        // When the window is already at the target, only the flag is updated and no timer is
        // started.
        if (Bounds == target)
        {
            _windowMaximized = toMaximized;
            return;
        }
        _windowAnimFrom = Bounds;
        _windowAnimTo = target;
        _windowAnimToMax = toMaximized;
        _windowAnimStart = DateTime.UtcNow;
        _windowAnimating = true;
        _windowAnimTimer.Start();
    }

    private void WindowAnimTimer_Tick(object? sender, EventArgs e)
    {
        // raw is the fraction of the 190 ms duration that has passed, capped at 1. eased = 1 - (1
        // - raw)^3 slows the motion near the end. At 95 ms, raw is 0.5 and eased is 0.875, so a
        // move from X=100 to X=300 is at X=275.
        double raw = Math.Min(1, (DateTime.UtcNow - _windowAnimStart).TotalMilliseconds / 190.0);
        double eased = 1 - Math.Pow(1 - raw, 3);
        Bounds = new Rectangle(
            (int)Math.Round(_windowAnimFrom.X + (_windowAnimTo.X - _windowAnimFrom.X) * eased),
            (int)Math.Round(_windowAnimFrom.Y + (_windowAnimTo.Y - _windowAnimFrom.Y) * eased),
            (int)Math.Round(_windowAnimFrom.Width + (_windowAnimTo.Width - _windowAnimFrom.Width) * eased),
            (int)Math.Round(_windowAnimFrom.Height + (_windowAnimTo.Height - _windowAnimFrom.Height) * eased));
        // The last tick snaps exactly to the target, which removes rounding leftovers, and then
        // records the final maximized state.
        if (raw >= 1)
        {
            _windowAnimTimer.Stop();
            Bounds = _windowAnimTo;
            _windowMaximized = _windowAnimToMax;
            _windowAnimating = false;
        }
    }

    // 关闭时通知后台下载取消（不等待，关窗不能卡 UI），再停止动画、捕获宿主并释放 WebView2。
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Each step has its own try, so a failure in one does not skip the cleanup after it.
        try { var j = _downloadJob; if (j != null) { j.Cancelled = true; j.ReadCts?.Cancel(); } } catch { }
        try { _windowAnimTimer.Stop(); _windowAnimTimer.Dispose(); } catch { }
        try { if (CaptureHostService.IsRunning) CaptureHostService.Stop(); } catch { }
        try { _web.Dispose(); } catch { }
        base.OnFormClosed(e);
    }

    internal static void WriteStartupLog(string message)
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "startup.log");
            // Lines are appended to startup.log next to the executable, with a millisecond
            // timestamp and UTF-8 without a BOM. Any I/O failure is ignored.
            File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}\n", new UTF8Encoding(false));
        }
        catch { }
    }

    private static void WriteLog(string message)
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "error.log");
            // Appends to error.log next to the executable with second precision. Logging failures
            // are swallowed so they never reach the caller.
            File.AppendAllText(path, $"[{DateTime.Now:yyyy/MM/dd HH:mm:ss}] {message}\n");
        }
        catch { }
    }
}
