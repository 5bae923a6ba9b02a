/*
 * Bridges the WebView2 front end to CaptureHostService for external frame capture, and also
 * handles shell actions, settings and startup dialogs. Data goes to the page as anonymous objects
 * through PostJson, with types such as "captureState", "captureWindowSelected", "settings" and
 * "appinfo". Data comes back as JsonElement roots, read by tolerant GetJson* helpers that fall
 * back to the stored capture config. A successful start, whether direct or a restart after a
 * config change, minimises the form, sets _captureWindowMinimized, starts _captureLifecycleTimer
 * and schedules a delayed attempt to bring the game forward. The timer, PostCaptureState and
 * StopCaptureAsync each restore the form once capture is no longer running. Startup runs in order:
 * the notice, then the beta guide, then the optional update check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using DLSSFrameGenEnabler_WinUI3.Services;
using DLSSFrameGenEnabler_WinUI3.Models;

namespace WebUI.Beta
{
    public partial class MainForm : Form
    {
        // ============= 演示模式（截图用） =============
        private async Task SwitchDemoPageAsync(string page)
        {
            // Waits 700 ms before touching the page, so the script runs after that delay. Every
            // exception below is swallowed, so demo navigation never throws into its caller.
            await Task.Delay(700);
            try
            {
                // 优先点击侧边栏导航项；没有注册则回退 __beta.page
                string js = "(function(){var n=document.querySelector('.nav-item[data-page=\"" + page + "\"]');"
                    + "if(n){n.click();return;}"
                    + "if(window.__beta&&window.__beta.page){window.__beta.page(\"" + page + "\");}})()";
                await _web.ExecuteScriptAsync(js);
                // When _demoScrollEnd is set, every .page-pane without the hidden class is also
                // scrolled to its bottom. The extra 400 ms comes after the navigation script, so
                // the pane shown by the switch is the one scrolled.
                if (_demoScrollEnd)
                {
                    await Task.Delay(400);
                    await _web.ExecuteScriptAsync(
                        "(function(){var ps=document.querySelectorAll('.page-pane');for(var i=0;i<ps.length;i++){if(!ps[i].classList.contains('hidden')){ps[i].scrollTop=ps[i].scrollHeight;}}})()");
                }
            }
            catch { }
        }
        

        /// <summary>
        /// dataDir is the folder holding BetaGamesPath, or empty when that path has no directory
        /// part. logPath is error.log beside the executable, the same file that OpenPath("log")
        /// opens.
        /// </summary>
        private void PostAppInfo()
        {
            PostJson(new
            {
                type = "appinfo",
                version = Application.ProductVersion,
                beta = DLSSFrameGenEnabler_WinUI3.App.IsBeta,
                gamesPath = BetaGamesPath,
                dataDir = Path.GetDirectoryName(BetaGamesPath) ?? "",
                logPath = Path.Combine(AppContext.BaseDirectory, "error.log"),
                installRoot = _installRoot
            });
        }

        /// <summary>
        /// Besides posting status, this also checks the lifecycle: if capture has stopped while the
        /// form is minimised for it, the form is restored here as well as by the timer.
        /// includeWindows is passed to GetSnapshot and echoed back in the message.
        /// </summary>
        private void PostCaptureState(bool includeWindows)
        {
            var s = CaptureHostService.GetSnapshot(includeWindows);
            if (!s.Running && _captureWindowMinimized)
            {
                RestoreMainWindowAfterCapture();
            }
            // Each window is flattened to a plain object. Its icon comes from the per-exe cache,
            // so repeated state posts don't extract the same icon again.
            var windows = new List<object>();
            foreach (var w in s.Windows)
            {
                windows.Add(new
                {
                    hwnd = w.Hwnd,
                    pid = w.Pid,
                    processName = w.ProcessName,
                    title = w.Title,
                    exePath = w.ExePath,
                    width = w.Width,
                    height = w.Height,
                    minimized = w.Minimized,
                    icon = CaptureWindowIcon(w.ExePath)
                });
            }
            // Rates are rounded to one decimal and millisecond timings to two. For example, a
            // CaptureFps of 59.94 is sent as 59.9 and a PresentMs of 6.667 as 6.67.
            PostJson(new
            {
                type = "captureState",
                running = s.Running,
                overlayHidden = s.OverlayHidden,
                engineExists = s.EngineExists,
                engineVersion = s.EngineVersion,
                enginePath = s.EnginePath,
                licenseOk = s.LicenseOk,
                sourceOk = s.SourceOk,
                pid = s.Pid,
                windowTitle = s.WindowTitle,
                statusFresh = s.StatusFresh,
                refreshHz = Math.Round(s.RefreshHz, 1),
                captureFps = Math.Round(s.CaptureFps, 1),
                presentFps = Math.Round(s.PresentFps, 1),
                dxgiFps = Math.Round(s.DxgiFps, 1),
                presentMs = Math.Round(s.PresentMs, 2),
                waitMs = Math.Round(s.WaitMs, 2),
                interval = s.Interval,
                focus = s.Focus,
                capHint = s.CapHint,
                capFps = Math.Round(s.CapFps, 1),
                depthState = s.DepthState,
                depthWidth = s.DepthWidth,
                depthHeight = s.DepthHeight,
                lastError = s.LastError,
                config = new
                {
                    frameGenMode = s.Config.FrameGenMode,
                    mfgCount = s.Config.MfgCount,
                    upscalerMode = s.Config.UpscalerMode,
                    upscale = s.Config.Upscale,
                    upscaleLevel = s.Config.UpscaleLevel,
                    presentMode = s.Config.PresentMode,
                    boost = s.Config.Boost,
                    vsync = s.Config.VSync,
                    presentDelay = s.Config.PresentDelay,
                    depthSource = s.Config.DepthSource
                },
                includeWindows,
                windows
            });
        }
        /// <summary>
        /// Returns an icon data URL for an executable, cached in _iconCache under the exact path
        /// string. A failed extraction is cached as an empty string, so a bad exe is not retried on
        /// every post. A blank path returns empty without using the cache.
        /// </summary>
        private string CaptureWindowIcon(string exePath)
        {
            if (string.IsNullOrWhiteSpace(exePath))
                return "";
            if (_iconCache.TryGetValue(exePath, out var cached))
                return cached;
            string icon = "";
            try { icon = ProcessDetector.GetExeIconDataUrl(exePath); }
            catch { icon = ""; }
            _iconCache[exePath] = icon;
            return icon;
        }

        /// <summary>
        /// Shows a picker over a fresh snapshot that includes windows and reports the chosen window
        /// to the front end. It does not start capture itself.
        /// </summary>
        private async Task PickCaptureWindowAsync()
        {
            var snapshot = CaptureHostService.GetSnapshot(true);
            // With no windows, only a one-button notice is shown and nothing is posted.
            if (snapshot.Windows.Count == 0)
            {
                await ShowChoiceAsync(
                    Lang("没有可捕获窗口", "No capturable window"),
                    Lang("请先启动游戏并切到窗口化或无边框模式，再点“刷新窗口”。", "Start the game in windowed or borderless mode, then press Refresh Windows."),
                    new List<(string Value, string Label, string Desc)> { ("ok", Lang("知道了", "Got it"), "") });
                return;
            }

            var opts = new List<DialogOption>();
            foreach (var w in snapshot.Windows)
            {
                // Builds the description: the title (or the exe name when untitled), then the exe
                // name unless the title already contains it ignoring case, then the size and a
                // minimised marker. Example: title "Game" from game.exe at 1920×1080 gives "Game
                // ·  game.exe  ·  1920×1080".
                string exeName = Path.GetFileName(w.ExePath);
                string title = string.IsNullOrWhiteSpace(w.Title) ? exeName : w.Title;
                if (!string.IsNullOrWhiteSpace(exeName) && title.IndexOf(exeName, StringComparison.OrdinalIgnoreCase) < 0)
                    title += "  ·  " + exeName;
                if (w.Width > 0 && w.Height > 0)
                    title += "  ·  " + w.Width + "×" + w.Height;
                if (w.Minimized)
                    title += "  ·  " + Lang("已最小化", "Minimized");
                // The value is "h" plus the handle so it can be told apart from "cancel". The
                // label prefers the process name, then the title, then the exe name.
                opts.Add(new DialogOption
                {
                    Value = "h" + w.Hwnd,
                    Label = !string.IsNullOrWhiteSpace(w.ProcessName) ? w.ProcessName : (!string.IsNullOrWhiteSpace(w.Title) ? w.Title : exeName),
                    Desc = title,
                    Icon = CaptureWindowIcon(w.ExePath)
                });
            }
            // The cancel entry is appended last, after all window entries.
            opts.Add(new DialogOption { Value = "cancel", Label = Lang("取消", "Cancel"), Desc = Lang("不改变当前选择", "Keep the current selection") });

            string choice = await ShowDialogAsync(
                Lang("选择游戏窗口", "Select a game window"),
                Lang("点击一个窗口即可选中；列表按窗口面积排序，已最小化的窗口通常无法捕获。", "Click a window to select it; the list is sorted by window area. Minimized windows usually cannot be captured."),
                opts);
            // A null result, "cancel", or any value without the "h" prefix leaves the current
            // selection unchanged.
            if (choice == null || choice == "cancel" || !choice.StartsWith("h", StringComparison.Ordinal))
                return;
            // Handles that don't parse or aren't positive are ignored. The match is found by
            // parsing each window's Hwnd string. If none matches, the message still carries the
            // handle, with empty strings, zero sizes and no icon.
            if (long.TryParse(choice.Substring(1), out var hwnd) && hwnd > 0)
            {
                // 传回选中窗口的完整信息，便于前端 UI 直接展示
                var sel = snapshot.Windows.FirstOrDefault(w =>
                    long.TryParse(w.Hwnd, out var h) && h == hwnd);
                PostJson(new
                {
                    type = "captureWindowSelected",
                    hwnd = hwnd.ToString(),
                    processName = sel?.ProcessName ?? "",
                    title = sel?.Title ?? "",
                    exePath = sel?.ExePath ?? "",
                    width = sel?.Width ?? 0,
                    height = sel?.Height ?? 0,
                    minimized = sel?.Minimized ?? false,
                    icon = sel == null ? "" : CaptureWindowIcon(sel.ExePath)
                });
            }
        }
        /// <summary>
        /// Builds a config from a front-end message. Every field that is missing or unparseable in
        /// root is taken from the stored config, so a partial message changes only the fields it
        /// names.
        /// </summary>
        private static CaptureHostService.CaptureConfig ReadCaptureConfig(JsonElement root)
        {
            var old = CaptureHostService.ReadConfig();
            return new CaptureHostService.CaptureConfig
            {
                FrameGenMode = GetJsonInt(root, "frameGenMode", old.FrameGenMode),
                MfgCount = GetJsonInt(root, "mfgCount", old.MfgCount),
                UpscalerMode = GetJsonInt(root, "upscalerMode", old.UpscalerMode),
                Upscale = GetJsonInt(root, "upscale", old.Upscale),
                UpscaleLevel = GetJsonInt(root, "upscaleLevel", old.UpscaleLevel),
                PresentMode = GetJsonInt(root, "presentMode", old.PresentMode),
                Boost = GetJsonInt(root, "boost", old.Boost),
                VSync = GetJsonBool(root, "vsync", old.VSync),
                PresentDelay = GetJsonInt(root, "presentDelay", old.PresentDelay),
                DepthSource = GetJsonInt(root, "depthSource", old.DepthSource)
            };
        }
        /// <summary>
        /// Accepts a JSON number that fits in Int32, or a string that int.TryParse accepts. For
        /// example, 3 and "3" both give 3, while 3.5, "abc" or null give the fallback.
        /// </summary>
        private static int GetJsonInt(JsonElement root, string name, int fallback)
        {
            if (!root.TryGetProperty(name, out var el)) return fallback;
            int i;
            if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out i)) return i;
            if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), out i)) return i;
            return fallback;
        }
        /// <summary>
        /// Accepts true/false, or any Int32 number, where non-zero means true. A string is true
        /// only for "true" in any case or for "1". Every other string, such as "yes", gives false
        /// rather than the fallback.
        /// </summary>
        private static bool GetJsonBool(JsonElement root, string name, bool fallback)
        {
            if (!root.TryGetProperty(name, out var el)) return fallback;
            if (el.ValueKind == JsonValueKind.True) return true;
            if (el.ValueKind == JsonValueKind.False) return false;
            if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var i)) return i != 0;
            if (el.ValueKind == JsonValueKind.String)
            {
                string s = el.GetString() ?? "";
                return s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1";
            }
            return fallback;
        }
        /// <summary>
        /// Same rules as GetJsonInt but with 64-bit range, used here for window handles.
        /// </summary>
        private static long GetJsonLong(JsonElement root, string name, long fallback)
        {
            if (!root.TryGetProperty(name, out var el)) return fallback;
            long i;
            if (el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out i)) return i;
            if (el.ValueKind == JsonValueKind.String && long.TryParse(el.GetString(), out i)) return i;
            return fallback;
        }

        /// <summary>
        /// A missing or non-positive hwnd posts a hint and a state refresh with windows, then
        /// returns before any config is read.
        /// </summary>
        private async Task StartCaptureAsync(JsonElement root)
        {
            long hwndValue = GetJsonLong(root, "hwnd", 0);
            if (hwndValue <= 0)
            {
                PostStatus("请先选择一个游戏窗口。");
                PostCaptureState(true);
                return;
            }
            var config = ReadCaptureConfig(root);
            ShowProgress("正在启动外置捕获…");
            try
            {
                // Start runs on a worker thread so the UI thread keeps processing messages
                // meanwhile. After the await, the code continues on the UI thread, where the form
                // state is changed.
                var result = await Task.Run(() => CaptureHostService.Start(new IntPtr(hwndValue), config));
                PostStatus(result.Message);
                // On success, the form flags itself and minimises, and the lifecycle timer starts
                // watching for capture to end. A fire-and-forget task then tries to bring the game
                // forward; it is not awaited, and it catches its own exceptions.
                if (result.Ok)
                {
                    _captureWindowMinimized = true;
                    WindowState = FormWindowState.Minimized;
                    _captureLifecycleTimer.Start();
                    _ = ForceGameForegroundAfterDelay(new IntPtr(hwndValue));
                }
            }
            catch (Exception ex)
            {
                PostStatus("启动外置捕获失败：" + ex.Message);
            }
            finally
            {
                // Runs on every path, so progress is hidden and the front end gets a state with
                // windows, even after an exception.
                HideProgress();
                PostCaptureState(true);
            }
        }

        /// <summary>
        /// After 1.8 s, checks again that the form is still minimised for a running capture before
        /// touching the game window. If capture stopped or the form was restored in the meantime,
        /// the game is left alone. A handle that is no longer a window is skipped, and a minimised
        /// game is restored first.
        /// </summary>
        private async Task ForceGameForegroundAfterDelay(IntPtr gameHwnd)
        {
            try
            {
                await Task.Delay(1800);
                if (!_captureWindowMinimized || WindowState != FormWindowState.Minimized || !CaptureHostService.IsRunning)
                    return;
                if (!IsWindow(gameHwnd))
                    return;
                if (IsIconic(gameHwnd))
                    ShowWindow(gameHwnd, SW_RESTORE);
                ForceGameForeground(gameHwnd);
            }
            catch { }
        }

        /// <summary>
        /// Restores the form once capture stops running by any route other than StopCaptureAsync,
        /// which does its own restore.
        /// </summary>
        private void CaptureLifecycleTimer_Tick(object sender, EventArgs e)
        {
            if (_captureWindowMinimized && !CaptureHostService.IsRunning)
            {
                RestoreMainWindowAfterCapture();
            }
        }

        /// <summary>
        /// Safe to call repeatedly: the flag is cleared and the timer stopped first, so later calls
        /// from the timer, PostCaptureState or StopCaptureAsync return at once. The form is
        /// un-minimised only if it is still minimised, then shown and activated.
        /// </summary>
        private void RestoreMainWindowAfterCapture()
        {
            if (!_captureWindowMinimized)
                return;
            _captureWindowMinimized = false;
            _captureLifecycleTimer.Stop();
            if (WindowState == FormWindowState.Minimized)
                WindowState = FormWindowState.Normal;
            Show();
            Activate();
        }

        /// <summary>
        /// Input is attached to the foreground window's thread only when one exists and it differs
        /// from this thread. It is detached in finally, and only if attaching succeeded.
        /// </summary>
        private static void ForceGameForeground(IntPtr gameHwnd)
        {
            IntPtr foreground = GetForegroundWindow();
            uint foregroundThread = foreground == IntPtr.Zero ? 0 : GetWindowThreadProcessId(foreground, out _);
            uint currentThread = GetCurrentThreadId();
            bool attached = foregroundThread != 0 && foregroundThread != currentThread &&
                AttachThreadInput(currentThread, foregroundThread, true);
            try
            {
                // 标准的“临时 ALT”释放技巧：多数 Windows 版本会允许当前进程取得前台。
                keybd_event(0x12, 0, 0, UIntPtr.Zero);       // VK_MENU
                keybd_event(0x12, 0, 0x0002, UIntPtr.Zero);  // KEYEVENTF_KEYUP
                // Both calls run after the ALT press and release, while input is still attached.
                BringWindowToTop(gameHwnd);
                SetForegroundWindow(gameHwnd);
            }
            finally
            {
                if (attached)
                    AttachThreadInput(currentThread, foregroundThread, false);
            }
        }

        /// <summary>
        /// Stops capture off the UI thread. Even if Stop throws, it still hides progress, posts
        /// state with windows and restores the form.
        /// </summary>
        private async Task StopCaptureAsync()
        {
            ShowProgress("正在停止外置捕获…");
            try
            {
                var result = await Task.Run(() => CaptureHostService.Stop());
                PostStatus(result.Message);
            }
            catch (Exception ex)
            {
                PostStatus("停止外置捕获失败：" + ex.Message);
            }
            finally
            {
                HideProgress();
                PostCaptureState(true);
                RestoreMainWindowAfterCapture();
            }
        }

        /// <summary>
        /// Running state and target are read before ApplyConfig, so a restart reuses the window
        /// that was being captured before the save.
        /// </summary>
        private async Task ApplyCaptureConfigAsync(JsonElement root)
        {
            var config = ReadCaptureConfig(root);
            bool wasRunning = CaptureHostService.IsRunning;
            IntPtr target = CaptureHostService.TargetWindow;
            try
            {
                var result = await Task.Run(() => CaptureHostService.ApplyConfig(config));
                PostStatus(result.Message);
                // Only a session that was running on a known window is restarted, so the new
                // settings take effect. Otherwise the save alone applies.
                if (wasRunning && target != IntPtr.Zero)
                {
                    ShowProgress("正在按新设置重启外置捕获…");
                    await Task.Run(() => CaptureHostService.Stop());
                    // A 350 ms pause separates Stop from Start on the same window.
                    await Task.Delay(350);
                    var start = await Task.Run(() => CaptureHostService.Start(target, config));
                    PostStatus(start.Message);
                    // Same post-start handling as StartCaptureAsync: flag, minimise, timer,
                    // delayed foreground attempt.
                    if (start.Ok)
                    {
                        _captureWindowMinimized = true;
                        WindowState = FormWindowState.Minimized;
                        _captureLifecycleTimer.Start();
                        _ = ForceGameForegroundAfterDelay(target);
                    }
                }
            }
            catch (Exception ex)
            {
                PostStatus("保存捕获设置失败：" + ex.Message);
            }
            finally
            {
                HideProgress();
                // State is posted without the window list after a config change.
                PostCaptureState(false);
            }
        }

        /// <summary>
        /// Runs synchronously on the UI thread, unlike start and stop, then refreshes state without
        /// windows.
        /// </summary>
        private void CaptureMenu()
        {
            var result = CaptureHostService.SendMenu();
            PostStatus(result.Message);
            PostCaptureState(false);
        }

        /// <summary>
        /// Same pattern as CaptureMenu: the toggle result is shown as status, followed by a state
        /// refresh without windows.
        /// </summary>
        private void CaptureFocus()
        {
            var result = CaptureHostService.ToggleFocus();
            PostStatus(result.Message);
            PostCaptureState(false);
        }

        /// <summary>
        /// Returns early when capture isn't running, so ToggleOverlay is only called for a live
        /// session. A state refresh is posted on both paths.
        /// </summary>
        private async Task ToggleCaptureOverlayAsync()
        {
            if (!CaptureHostService.IsRunning)
            {
                PostStatus("捕获未运行，无法切换覆盖层。");
                PostCaptureState(false);
                return;
            }
            try
            {
                var r = await Task.Run(() => CaptureHostService.ToggleOverlay());
                PostStatus(r.Message);
            }
            catch (Exception ex)
            {
                PostStatus("切换覆盖层失败：" + ex.Message);
            }
            finally
            {
                PostCaptureState(false);
            }
        }
        /// <summary>
        /// Opens the capture log with its associated program through the shell. A missing file only
        /// posts a hint.
        /// </summary>
        private void OpenCaptureLog()
        {
            try
            {
                if (!File.Exists(CaptureHostService.LogFile))
                {
                    PostStatus("捕获日志还没有生成，先启动一次捕获。");
                    return;
                }
                Process.Start(new ProcessStartInfo(CaptureHostService.LogFile) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                PostStatus("打开捕获日志失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Maps a front-end key to a path: "log" is error.log beside the executable and must exist;
        /// "install" is _installRoot; "capture" is CaptureRoot; "captureLog" goes to
        /// OpenCaptureLog; any other key is the folder holding BetaGamesPath.
        /// </summary>
        private void OpenPath(string target)
        {
            try
            {
                string path;
                if (target == "log")
                {
                    path = Path.Combine(AppContext.BaseDirectory, "error.log");
                    if (!File.Exists(path))
                    {
                        PostStatus("日志文件还不存在，先运行一次再来看");
                        return;
                    }
                }
                else if (target == "install")
                {
                    path = _installRoot;
                }
                else if (target == "capture")
                {
                    path = CaptureHostService.CaptureRoot;
                }
                else if (target == "captureLog")
                {
                    OpenCaptureLog();
                    return;
                }
                else
                {
                    path = Path.GetDirectoryName(BetaGamesPath) ?? "";
                }
                // Either a directory or a file passes. The path is quoted so that spaces keep it
                // as one argument to explorer.exe.
                if (!Directory.Exists(path) && !File.Exists(path))
                {
                    PostStatus("路径不存在：" + path);
                    return;
                }
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                PostStatus("打开失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Starts the exe through the shell with its own folder as the working directory. GamePath
        /// is used only if the exe path yields no directory.
        /// </summary>
        private void LaunchGame(GameInfo game)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(game.ExePath) || !File.Exists(game.ExePath))
                {
                    PostStatus(Lang("找不到游戏可执行文件，请检查游戏路径", "Game executable not found. Please check the game path."));
                    return;
                }
                string workDir = Path.GetDirectoryName(game.ExePath) ?? game.GamePath;
                Process.Start(new ProcessStartInfo
                {
                    FileName = game.ExePath,
                    WorkingDirectory = workDir,
                    UseShellExecute = true
                });
                PostStatus(Lang("正在启动：" + game.Name, "Launching: " + game.Name));
            }
            catch (Exception ex)
            {
                WriteLog("LaunchGame FAILED: " + ex);
                PostStatus(Lang("启动游戏失败：" + ex.Message, "Failed to launch game: " + ex.Message));
            }
        }

        /// <summary>
        /// Prefers the exe's folder when the exe exists, otherwise GamePath. A relative GamePath is
        /// resolved against the process's current directory before the final existence check.
        /// </summary>
        private void OpenGameFolder(GameInfo game)
        {
            try
            {
                string target = "";
                // 优先用 exePath 的目录,回退到 gamePath
                if (!string.IsNullOrWhiteSpace(game.ExePath) && File.Exists(game.ExePath))
                {
                    target = Path.GetDirectoryName(game.ExePath) ?? "";
                }
                if (string.IsNullOrWhiteSpace(target) || !Directory.Exists(target))
                {
                    target = game.GamePath ?? "";
                }
                if (!string.IsNullOrWhiteSpace(target) && !Path.IsPathRooted(target))
                {
                    target = Path.GetFullPath(target);
                }
                if (string.IsNullOrWhiteSpace(target) || !Directory.Exists(target))
                {
                    PostStatus(Lang("游戏目录不存在", "Game folder not found"));
                    return;
                }
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + target + "\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                WriteLog("OpenGameFolder FAILED: " + ex);
                PostStatus(Lang("打开目录失败：" + ex.Message, "Failed to open folder: " + ex.Message));
            }
        }

        // 当前语言：根据 Translator.IsEnglish
        private static string Lang(string zh, string en) => Translator.IsEnglish ? en : zh;

        // 备份目录位置（与 error.log 同级）
        private static string BackupDir => Path.Combine(AppContext.BaseDirectory, "backup");

        // 扫描备份目录，返回 { sizeMB, gameNames[] }
        private object BackupInfo()
        {
            // Size sums every file in all subfolders, while names lists only the top-level
            // subfolders. An IO error keeps whatever was collected before it.
            long sizeBytes = 0;
            var names = new List<string>();
            try
            {
                var dir = new DirectoryInfo(BackupDir);
                if (dir.Exists)
                {
                    foreach (var f in dir.GetFiles("*", SearchOption.AllDirectories))
                        sizeBytes += f.Length;
                    foreach (var sub in dir.GetDirectories())
                        names.Add(sub.Name);
                }
            }
            catch { }
            // Integer division truncates to whole mebibytes: 1,572,864 bytes reports 1, and
            // anything under 1,048,576 reports 0.
            return new { sizeMB = sizeBytes / (1024 * 1024), gameNames = names };
        }

        // 读取自定义壁纸为 data URL（限 8MB）
        private string ReadWallpaperDataUrl()
        {
            try
            {
                // Returns empty for a blank path, a missing file, a file over 8 MiB or any read
                // error. Empty is the only value sent in those cases.
                string path = _settings.CustomWallpaperPath;
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    return "";
                var fi = new FileInfo(path);
                if (fi.Length > 8 * 1024 * 1024)
                    return "";
                string ext = Path.GetExtension(path).ToLowerInvariant();
                // The MIME type comes from the extension alone. Anything not .png, .webp or .bmp,
                // including .gif, is labelled image/jpeg.
                string mime = ext == ".png" ? "image/png" : ext == ".webp" ? "image/webp" : ext == ".bmp" ? "image/bmp" : "image/jpeg";
                byte[] bytes = File.ReadAllBytes(path);
                return "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Collects everything the settings page shows into one message. A GPU detection failure
        /// yields an empty list rather than stopping the post.
        /// </summary>
        private void PostSettings()
        {
            GpuInfo[] gpus;
            try { gpus = GpuDetector.GetAllGpus(); }
            catch { gpus = Array.Empty<GpuInfo>(); }
            var list = new List<object>();
            foreach (var g in gpus)
                list.Add(new { name = g.Name, series = g.Series, isIntegrated = g.IsIntegrated });
            PostJson(new
            {
                type = "settings",
                dark = _settings.DarkMode,
                anim = _settings.EnableAnimation,
                backdrop = _settings.BackdropType,
                lang = _settings.Language,
                font = _settings.FontSize,
                isEn = Translator.IsEnglish,
                showStartup = _settings.ShowStartupDialog,
                rememberGames = _settings.RememberGames,
                autoUpdate = _settings.AutoCheckUpdate,
                selectedGpu = _settings.SelectedGpuName,
                gpus = list,
                wallpaperDataUrl = ReadWallpaperDataUrl(),
                installRoot = _installRoot,
                backup = BackupInfo()
            });
        }

        /// <summary>
        /// Passes 1 to DWM attribute 3 when animation is disabled and 0 when it is enabled. Any
        /// exception is ignored.
        /// </summary>
        private void ApplyNativeWindowTransitions()
        {
            try
            {
                int disabled = _settings.EnableAnimation ? 0 : 1;
                DwmSetWindowAttribute(Handle, 3, ref disabled, sizeof(int));
            }
            catch { }
        }

        /// <summary>
        /// Passes 1 to DWM attribute 20 in dark mode, then matches the form background to the
        /// theme. The WebView background is transparent only for backdrop type 5; otherwise it uses
        /// the form colour.
        /// </summary>
        private void ApplyWindowTheme()
        {
            bool dark = _settings.DarkMode;
            try
            {
                int value = dark ? 1 : 0;
                DwmSetWindowAttribute(Handle, 20, ref value, sizeof(int));
            }
            catch { }
            BackColor = dark ? Color.FromArgb(19, 24, 20) : Color.FromArgb(243, 248, 242);
            _web.DefaultBackgroundColor = _settings.BackdropType == 5 ? Color.Transparent : BackColor;
        }

        /// <summary>
        /// After 700 ms, shows the single-button notice. Choosing it turns ShowStartupDialog off,
        /// saves, and posts settings again so the page sees the change. Any other result, such as
        /// null, keeps the notice for the next launch.
        /// </summary>
        private async Task ShowStartupNoticeAsync()
        {
            await Task.Delay(700);
            var opts = new List<DialogOption>
            {
                new DialogOption { Value = "ok", Label = Lang("了解并不再弹出", "Understood, don't show again"), Desc = "" }
            };
            var choice = await ShowDialogAsync(
                Lang("温馨提示", "Friendly Reminder"),
                Lang(
                    "本软件目前只在小黑盒免费分享，请勿倒卖。\n本软件已免费开源，也可以前往 GitHub 上下载本软件。\n如果您是在其他渠道购买本软件，请您立刻向渠道方申请退款！",
                    "This software is shared for free on Xiaoheihe only, do not resell.\nIt is open source and free — you can also download it from GitHub.\nIf you purchased it from another channel, please request a refund immediately!"
                ),
                opts);
            if (choice == "ok")
            {
                _settings.ShowStartupDialog = false;
                _settings.Save();
                PostSettings();
            }
        }


        /// <summary>
        /// The 700 ms delay also runs when the notice is skipped, so the beta guide appears with
        /// the same initial timing either way.
        /// </summary>
        private async Task ShowStartupDialogsAsync()
        {
            if (_settings.ShowStartupDialog) await ShowStartupNoticeAsync();
            else await Task.Delay(700);
            if (DLSSFrameGenEnabler_WinUI3.App.IsBeta && _settings.ShowBetaFeedback)
                await ShowBetaFeedbackAsync();
        }

        // 统一启动提示链：先展示启动提示，再执行自动检查更新。
        private async Task RunStartupSequenceAsync(bool showStartupDialogs)
        {
            // Order matters: dialogs finish, then 200 ms pass, and only then does the update check
            // run, so its prompts come after the startup dialogs. Any exception is logged, not
            // rethrown.
            try
            {
                if (showStartupDialogs)
                {
                    await ShowStartupDialogsAsync();
                    await Task.Delay(200);
                }
                if (_settings.AutoCheckUpdate)
                {
                    WriteStartupLog("启动提示结束，开始自动检查更新");
                    await CheckUpdateAsync(false);
                }
            }
            catch (Exception ex)
            {
                WriteLog("RunStartupSequenceAsync FAILED: " + ex.Message);
            }
        }
        // 测试版反馈指引（每次启动弹出；用户选“不再显示此提示后”才不弹。普通版不弹）
        private async Task ShowBetaFeedbackAsync()
        {
            // Only "off" disables the guide. "ok" or any other result keeps it for the next
            // launch.
            var opts = new List<DialogOption>
            {
                new DialogOption { Value = "ok", Label = Lang("我知道了", "I Understand"), Desc = Lang("下次启动仍会显示", "Will appear again next launch") },
                new DialogOption { Value = "off", Label = Lang("不再显示此提示", "Don't show this again"), Desc = Lang("以后启动不再弹出", "Stop showing this at startup") }
            };
            var choice = await ShowDialogAsync(
                Lang("测试版 - 反馈指引", "Beta Version - Feedback Guide"),
                Lang(
                    "🔬 测试版本\n当你在使用软件过程中遇到问题时，请在设置页打开运行日志（error.log），然后把日志和问题描述一起发给开发者，能更快定位问题。\n\n操作步骤：\n1. 打开设置页\n2. 找到「数据与日志」\n3. 点击「打开日志」\n4. 把 error.log 和问题描述一起发开发者\n\n可以通过 GitHub Issues、哔哩哔哩或小黑盒联系开发者。",
                    "🔬 BETA VERSION\nIf you run into a problem, open the runtime log (error.log) from Settings and send it to the developer together with a description of the issue so it can be diagnosed faster.\n\nSteps:\n1. Open Settings\n2. Find \"Data & Logs\"\n3. Click \"Open log\"\n4. Send error.log and the problem description to the developer\n\nYou can reach the developer through GitHub Issues, Bilibili, or Xiaoheihe."
                ),
                opts);
            if (choice == "off") { _settings.ShowBetaFeedback = false; _settings.Save(); PostSettings(); }
        }
    }
}
