/*
 * Routes JSON messages from the WebView2 page to the form's handler methods and runs the
 * multi-step patching flows that some of those messages start. Each message's "type" string picks
 * a handler. Page dialogs work as a round trip: ShowDialogAsync posts a "dialog" message with a
 * fresh id and stores a TaskCompletionSource under that id, and a later "dialogResult" message
 * carrying the same id resolves it through CompleteDialog. The action flows chain such dialogs and
 * run FilePatcher work on the thread pool. They then update the GameInfo flags and push the saved
 * list, settings and a status line back to the page, while the shared _busy flag keeps patching
 * actions from overlapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using DLSSFrameGenEnabler_WinUI3.Models;
using DLSSFrameGenEnabler_WinUI3.Services;

namespace WebUI.Beta;

public partial class MainForm : Form
{
    // ------------------------------------------------------------------ message in

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonElement root;
        // Any message that is not valid JSON is dropped without a reply.
        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            // The root is cloned because the using declaration disposes the document when the try
            // block ends, and an element of a disposed document can no longer be read.
            root = doc.RootElement.Clone();
        }
        catch { return; }

        // A missing "type" property becomes an empty string, which matches no case, so such a
        // message is ignored.
        var type = root.TryGetProperty("type", out var typeEl) ? typeEl.GetString() ?? "" : "";
        // The async handlers are called without await, so this switch returns as soon as each of
        // them reaches its first await.
        switch (type)
        {
            // On "ready" the form pushes app info, then settings, then the game list, so the page
            // starts with full state.
            case "ready":
                PostAppInfo();
                PostSettings();
                PushGames();
                break;
            case "rescan": PushGames(); break;
            case "scan": RunScanAsync(); break;
            case "detect": DetectRunningAsync(); break;
            case "openPath":
                // A missing target is passed on to OpenPath as an empty string.
                var target = root.TryGetProperty("target", out var targetEl) ? targetEl.GetString() ?? "" : "";
                OpenPath(target);
                break;
            case "refresh": RefreshStatusAsync(); break;
            case "addFolder": AddFolder(); break;
            case "addExe": AddExe(); break;
            case "exportLog": ExportLogsAsync(); break;
            case "configName": ApplyConfigName(root); break;
            case "troubleshootFiles": SendTroubleshootFiles(root); break;
            case "troubleshootRun": RunTroubleshoot(root); break;
            case "saveRemark": SaveRemark(root); break;
            case "clear": ClearGames(); break;
            case "sm86save": SaveSm86(root); break;
            case "sm86reset": ResetSm86(root); break;
            // Per-game actions carry the operation name and the game's exe path, both defaulting
            // to empty strings; an exe that matches no listed game ends in a "not found" status
            // inside HandleActionAsync.
            case "action":
                var op = root.TryGetProperty("op", out var opEl) ? opEl.GetString() ?? "" : "";
                var exe = root.TryGetProperty("exe", out var exeEl) ? exeEl.GetString() ?? "" : "";
                HandleActionAsync(op, exe);
                break;
            case "dialogResult":
                var id = root.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
                // The value stays null unless it is a JSON string, so a reply without a chosen
                // value resolves the waiting dialog with null, which the flows below treat as
                // cancel.
                string? value = root.TryGetProperty("value", out var valueEl) && valueEl.ValueKind == JsonValueKind.String
                    ? valueEl.GetString() : null;
                CompleteDialog(id, value);
                break;
            case "setSetting": SetSetting(root); break;
            case "wallpaperPick": PickWallpaper(); break;
            case "wallpaperReset": ResetWallpaper(); break;
            case "backupOpen": OpenBackup(); break;
            case "backupDelete": DeleteBackups(root); break;
            case "openUrl": OpenUrl(root); break;
            case "checkUpdate": CheckUpdateAsync(manual: true); break;
            case "smoothRefresh": RefreshSmoothMotionAsync(); break;
            case "smoothApply": ApplySmoothMotionAsync(root); break;
            case "smoothReset": ResetSmoothMotionAsync(root); break;
            case "smoothDeployMod": DeploySmoothMotionModAsync(root); break;
            case "smoothRestoreMod": RestoreSmoothMotionModAsync(root); break;
            case "smoothOpenLog": OpenSmoothMotionLog(); break;
            case "smoothOpenMod": OpenSmoothMotionModFolder(); break;
            case "smoothOpenModLog": OpenSmoothMotionModLog(); break;
            case "hsfRefresh": RefreshHsfAsync(); break;
            case "hsfInstall": InstallHsfAsync(root); break;
            case "hsfSwitchLanguage": SwitchHsfLanguageAsync(root); break;
            case "hsfSetInstallMode": SetHsfInstallMode(root); break;
            case "hsfInstallLaunchPad": InstallHsfLaunchPadAsync(root); break;
            case "hsfInstallMfg": InstallHsfMfgAsync(root); break;
            case "hsfRestore": RestoreHsfAsync(root); break;
            case "hsfOpenPatch": OpenHsfPatchFolder(); break;
            case "hsfOpenGame": OpenHsfGameFolder(root); break;
            case "hsfOpenLog": OpenHsfLog(root); break;
            case "hsfOpenDocs": OpenUrl("https://hsf-docs.example/HSF"); break;
            case "captureRefresh":
                // The optional "windows" flag is read as a boolean and is false when absent.
                PostCaptureState(root.TryGetProperty("windows", out var captureRefreshWindows) && captureRefreshWindows.GetBoolean());
                break;
            case "capturePickWindow": PickCaptureWindowAsync(); break;
            case "captureStart": StartCaptureAsync(root); break;
            case "captureStop": StopCaptureAsync(); break;
            case "captureApply": ApplyCaptureConfigAsync(root); break;
            case "captureMenu": CaptureMenu(); break;
            case "captureFocus": CaptureFocus(); break;
            case "captureOverlay": ToggleCaptureOverlayAsync(); break;
            case "captureOpenLog": OpenCaptureLog(); break;
            // Download messages that carry no id fall back to the "release" record through
            // GetDownloadId.
            case "downloadLatest": DownloadFromGitHubAsync(_settings.GithubUrl, null); break;
            case "downloadPause": PauseDownload(); break;
            case "downloadResume": ResumeDownload(); break;
            case "downloadCancel": CancelAndWaitDownloadAsync(GetDownloadId(root)); break;
            case "downloadOpenFolder": OpenDownloadFolder(GetDownloadId(root)); break;
            case "downloadClear": ClearDownloadRecord(GetDownloadId(root)); break;
            case "installDownloaded": InstallDownloadedUpdateAsync(GetDownloadId(root)); break;
            case "drag": BeginDragMove(); break;
            // Minimizing is done by sending a window message to the form's own handle instead of
            // through a form method.
            case "minimize": SendMessage(Handle, 0x0112, (IntPtr)0xF020, IntPtr.Zero); break;
            case "maximize": ToggleMaximize(); break;
            case "close": Close(); break;
        }
    }

    // ------------------------------------------------------------------ dialogs

    private Task<string?> ShowChoiceAsync(string title, string text, List<(string value, string label, string desc)> options)
    {
        // Wraps each tuple in a DialogOption with no icon, keeping the given order, so the page
        // lists the options as the caller wrote them.
        var list = new List<DialogOption>();
        foreach (var (value, label, desc) in options)
            list.Add(new DialogOption { Value = value, Label = label, Desc = desc });
        return ShowDialogAsync(title, text, list);
    }

    private Task<string?> ShowDialogAsync(string title, string text, List<DialogOption> options)
    {
        // Ids run "d1", "d2" and so on from the incremented counter, giving each open dialog its
        // own key in _dialogs so replies can be matched even while another dialog is still
        // pending.
        var id = "d" + (++_dialogSeq);
        var tcs = new TaskCompletionSource<string?>();
        _dialogs[id] = tcs;
        var opts = new List<object>();
        foreach (var o in options)
            opts.Add(new { value = o.Value, label = o.Label, desc = o.Desc, icon = o.Icon });
        // The returned task completes only when CompleteDialog gets a matching id; if the page
        // never answers, the task stays pending and its entry stays in _dialogs.
        PostJson(new { type = "dialog", id, title, text, options = opts });
        return tcs.Task;
    }

    /// <summary>
    /// Empty or unknown ids are ignored, and the entry is removed before the result is set, so a
    /// second reply with the same id does nothing.
    /// </summary>
    private void CompleteDialog(string id, string? value)
    {
        if (id.Length == 0) return;
        var tcs = _dialogs.TryGetValue(id, out var found) ? found : null;
        if (tcs == null) return;
        _dialogs.Remove(id);
        tcs.TrySetResult(value);
    }

    /// <summary>
    /// ShowProgress is paired with HideProgress on the success and failure paths of the flows
    /// below, and HandleActionAsync hides it again when a flow throws.
    /// </summary>
    private void ShowProgress(string text) => PostJson(new { type = "progress", text });
    private void HideProgress() => PostJson(new { type = "progressHide" });

    private void PostJson(object payload)
    {
        // Nothing is sent while the WebView2 core is not created yet, and any serialization or
        // send error is swallowed so pushing to the page never throws into callers.
        try { _web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(payload)); }
        catch { }
    }

    /// <summary>
    /// A missing "id" property and a JSON null id both yield "release".
    /// </summary>
    private static string GetDownloadId(JsonElement root)
        => root.TryGetProperty("id", out var id) ? id.GetString() ?? "release" : "release";

    private async Task DemoDialogAsync()
    {
        // Waits 900 ms, then shows the install-mode chooser and discards whatever is picked.
        await Task.Delay(900);
        await ShowChoiceAsync(Lang("安装多帧生成", "Install Frame Generation"),
            Lang("请选择安装模式", "Choose an installation mode"),
            new List<(string, string, string)>
            {
                ("classic", Lang("经典模式", "Classic mode"), Lang("替换 nvngx_dlssg.dll，兼容性最好，适合老驱动", "Replaces nvngx_dlssg.dll — best compatibility, good for older drivers")),
                ("advanced", Lang("高级模式（推荐）", "Advanced mode (recommended)"), Lang("安装后可在下方「配置多帧生成」里调整补丁方案", "After installation you can tune the patch scheme under \"Configure\"")),
            });
    }

    // ------------------------------------------------------------------ actions

    private async Task HandleActionAsync(string op, string exe)
    {
        // Games are matched by passing both exe paths through Norm before comparing, so the page
        // only has to echo the path it was sent.
        GameInfo? game = _games.FirstOrDefault(g => Norm(g.ExePath) == Norm(exe));
        if (game == null) { PostStatus("找不到这个游戏，请刷新状态后重试"); return; }

        // Launch, open-folder and remove run even while another action is busy; only the patching
        // operations below are gated by _busy.
        if (op == "launch") { LaunchGame(game); return; }
        if (op == "openFolder") { OpenGameFolder(game); return; }
        if (op == "remove") { RemoveGame(game); return; }
        if (_busy) { PostStatus("还有操作正在进行，请稍候再试"); return; }

        // Installing is refused for a game without detected frame-gen support, but a game that
        // already has it enabled passes so that it can still be restored.
        if (op == "frame" && !game.SupportsFrameGen && !game.FrameGenEnabled)
        {
            PostStatus("这个游戏不支持多帧生成：目录里没有检测到 DLSS / 帧生成特征");
            return;
        }

        // _busy is set before the first await and cleared in finally, which also runs after the
        // early returns inside try, so a cancelled dialog or a thrown error still frees the gate;
        // an op that matches no branch just sets and clears it.
        _busy = true;
        try
        {
            if (op == "frame") { await ToggleFrameGenAsync(game); return; }
            if (op == "dlss5") { await ToggleDlss5Async(game); return; }
            if (op == "restore") { await RestoreAllAsync(game); return; }
            if (op == "sm86cfg") { await OpenSm86ConfigAsync(game); }
        }
        catch (Exception e)
        {
            // Any exception from a flow lands here: the overlay is hidden in case it was left up,
            // the full exception goes to the log and only its message reaches the status line.
            HideProgress();
            WriteLog("action " + op + " FAILED: " + e);
            PostStatus("操作失败：" + e.Message);
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task ToggleFrameGenAsync(GameInfo game)
    {
        // An enabled game goes straight to the restore confirmation; otherwise the install wizard
        // asks for a mode and, for the advanced mode, a scheme.
        if (game.FrameGenEnabled)
        {
            // restore
            var choice = await ShowChoiceAsync(Lang("还原多帧生成", "Restore Frame Generation"),
                Lang("将删除本次安装的多帧生成补丁并恢复备份文件。确定继续吗？", "This will remove the installed frame generation patch and restore the backup files. Continue?"),
                new List<(string, string, string)>
                {
                    ("yes", Lang("确定还原", "Restore"), Lang("删除补丁文件，恢复原始文件", "Remove patch files and restore originals")),
                    ("no", Lang("取消", "Cancel"), Lang("保持现状", "Keep everything as is")),
                });
            // Any answer other than "yes", including a null reply, leaves the game untouched.
            if (choice != "yes") return;

            ShowProgress(Lang("正在还原多帧生成…", "Restoring frame generation…"));
            // The patcher runs on the thread pool so file work does not block the UI thread, and
            // the flag changes only after it reports success.
            bool ok = await Task.Run(() => FilePatcher.RestoreFrameGen(game));
            HideProgress();
            if (ok)
            {
                // On success the in-memory flag is updated first, then the list is saved and
                // pushed, settings are reposted and a status line is shown; the same sequence
                // closes each successful branch of these toggle flows.
                game.FrameGenEnabled = false;
                SaveGames();
                PushGames();
                PostSettings();
                PostStatus("多帧生成已还原");
            }
            else
            {
                PostStatus("还原失败，可能没有找到备份记录");
            }
            return;
        }

        var mode = await ShowChoiceAsync(Lang("安装多帧生成", "Install Frame Generation"),
            Lang("请选择安装模式", "Choose an installation mode"),
            new List<(string, string, string)>
            {
                ("classic", Lang("经典模式", "Classic mode"), Lang("替换 nvngx_dlssg.dll，兼容性最好，适合老驱动", "Replaces nvngx_dlssg.dll — best compatibility, good for older drivers")),
                ("advanced", Lang("高级模式（推荐）", "Advanced mode (recommended)"), Lang("可选 MFG 方案或 SM86 方案", "Choose either the MFG scheme or the SM86 scheme")),
            });
        // A null reply cancels; any other value that is not "classic" continues to the advanced
        // scheme chooser.
        if (mode == null) return;

        if (mode == "classic")
        {
            ShowProgress(Lang("正在安装经典多帧生成…", "Installing classic frame generation…"));
            bool ok = await Task.Run(() => FilePatcher.InstallClassicFrameGen(game));
            HideProgress();
            if (ok)
            {
                game.FrameGenEnabled = true;
                SaveGames();
                PushGames();
                PostSettings();
                PostStatus("经典多帧生成安装完成");
            }
            else
            {
                PostStatus("安装失败，请检查游戏目录权限");
            }
            return;
        }

        var scheme = await ShowChoiceAsync(Lang("选择高级多帧生成方案", "Choose an advanced frame generation scheme"),
            Lang("MFG 方案与 SM86 方案只能二选一开启", "MFG and SM86 can only be enabled one at a time"),
            new List<(string, string, string)>
            {
                ("mfg", Lang("MFG 方案", "MFG scheme"), Lang("画质与帧率比较均衡，会替换游戏原文件", "Balanced image quality and frame rate; replaces original game files")),
                ("sm86", Lang("SM86 方案（推荐）", "SM86 scheme (recommended)"), Lang("不替换游戏原文件，附带内核优化，可自由搭配 DLSS 超分 + XeSS 补帧", "Does not replace original files, includes kernel optimizations, and can pair DLSS upscaling with XeSS frame generation")),
            });
        // Only "mfg" and "sm86" lead anywhere below; any other non-null value ends the method
        // without changes.
        if (scheme == null) return;

        if (scheme == "mfg")
        {
            // The warning appears only when DLSS5 is enabled and the recorded GITC version is
            // exactly "2.0.0"; a game marked "2.1.0" installs MFG without it.
            if (game.Dlss5Enabled && game.GitcVersion == "2.0.0")
            {
                var warnYes = await ShowChoiceAsync(
                    Lang("兼容性提醒", "Compatibility warning"),
                    Lang("检测到旧版 GITC DLSS5 安装。旧版与 MFG 方案同时开启会导致游戏崩溃，建议先还原 DLSS5 并重装 2.1.0，或改用 SM86 方案。仍要继续安装 MFG 吗？", "A legacy GITC DLSS5 installation was detected. Enabling MFG with it will crash the game. Restore DLSS5 and install 2.1.0, or switch to the SM86 scheme. Continue installing MFG anyway?"),
                    new List<(string, string, string)>
                    {
                        ("go", Lang("仍要继续", "Continue anyway"), Lang("自行承担崩溃风险", "You accept the crash risk")),
                        ("no", Lang("取消安装", "Cancel"), Lang("返回列表", "Return to the list")),
                    });
                // Anything but "go" cancels, so dismissing the warning also aborts the install.
                if (warnYes != "go") return;
            }
            ShowProgress(Lang("正在安装 MFG 多帧生成…", "Installing MFG frame generation…"));
            bool ok = await Task.Run(() => FilePatcher.InstallAdvancedFrameGen(game));
            HideProgress();
            if (ok)
            {
                game.FrameGenEnabled = true;
                SaveGames();
                PushGames();
                PostSettings();
                PostStatus("MFG 多帧生成安装完成");
            }
            else
            {
                PostStatus("安装失败，请检查游戏目录权限");
            }
        }
        else if (scheme == "sm86")
        {
            ShowProgress(Lang("正在安装 SM86 多帧生成…", "Installing SM86 frame generation…"));
            // The SM86 scheme uses its own installer but records success the same way as MFG, by
            // setting FrameGenEnabled.
            bool ok = await Task.Run(() => FilePatcher.InstallAdvancedSM86FrameGen(game));
            HideProgress();
            if (ok)
            {
                game.FrameGenEnabled = true;
                SaveGames();
                PushGames();
                PostSettings();
                PostStatus("SM86 多帧生成安装完成，可在下方「配置多帧生成」调整参数");
            }
            else
            {
                PostStatus("安装失败，请检查游戏目录权限");
            }
        }
    }

    private async Task ToggleDlss5Async(GameInfo game)
    {
        // An enabled game goes to the restore confirmation; otherwise the install wizard asks for
        // the API, extra DX9 options and the GPU series, in that order.
        if (game.Dlss5Enabled)
        {
            var choice = await ShowChoiceAsync(Lang("还原 DLSS5", "Restore DLSS5"),
                Lang("将删除 GITC DLSS5 相关文件并恢复备份。确定继续吗？", "This will remove GITC DLSS5 files and restore the backups. Continue?"),
                new List<(string, string, string)>
                {
                    ("yes", Lang("确定还原", "Restore"), Lang("删除 GITC 文件并恢复原文件", "Remove GITC files and restore originals")),
                    ("no", Lang("取消", "Cancel"), Lang("保持现状", "Keep everything as is")),
                });
            if (choice != "yes") return;

            ShowProgress(Lang("正在还原 GITC DLSS5…", "Restoring GITC DLSS5…"));
            bool ok = await Task.Run(() => FilePatcher.RestoreGITCDLSS5(game));
            HideProgress();
            if (ok)
            {
                game.Dlss5Enabled = false;
                // The version is set to "2.1.0" after a restore, so the legacy check in
                // ToggleFrameGenAsync, which looks for "2.0.0", no longer matches this game.
                game.GitcVersion = "2.1.0";
                SaveGames();
                PushGames();
                PostSettings();
                PostStatus("DLSS5 已还原");
            }
            else
            {
                PostStatus("还原失败，可能没有找到备份记录");
            }
            return;
        }

        // Installing requires GpuDetector to report an NVIDIA GPU; other GPUs get a single-button
        // notice, with an extra pointer to the bundled AMD folder when the GPU is AMD.
        var gpu = GpuDetector.DetectPrimaryGpu();
        if (!gpu.IsNvidia)
        {
            await ShowChoiceAsync(Lang("显卡提示", "GPU notice"),
                Lang("GITC DLSS5 仅支持 NVIDIA RTX 系列显卡。" + (gpu.IsAmd ? "\n\nAMD 显卡请打开软件目录下的 Patches\\AMD方案 文件夹，用 NeuralHub 独立工具开启。" : ""),
                     "GITC DLSS5 only supports NVIDIA RTX graphics cards." + (gpu.IsAmd ? "\n\nFor AMD GPUs, open the Patches\\AMD方案 folder in the app directory and use the standalone NeuralHub tool." : "")),
                new List<(string, string, string)> { ("ok", Lang("知道了", "Got it"), "") });
            return;
        }

        var api = await ShowChoiceAsync(Lang("选择渲染 API", "Choose a rendering API"),
            Lang("不确定时选 DX12（绝大多数现代游戏）", "Choose DX12 if unsure (most modern games)"),
            new List<(string, string, string)>
            {
                ("dx12", "DX12", Lang("适用于 DX12 游戏（推荐）", "For DX12 games (recommended)")),
                ("dx9", "DX9", Lang("适用于 DX9 老游戏", "For older DX9 games")),
                ("vulkan", "Vulkan", Lang("适用于 Vulkan 游戏", "For Vulkan games")),
            });
        if (api == null) return;

        // These defaults stand for DX12 and Vulkan: install into the exe folder with no subfolder,
        // not flagged as 32-bit.
        string installSubDir = "";
        bool is32bit = false;
        if (api == "dx9")
        {
            var sub = await ShowChoiceAsync(Lang("选择安装方式", "Choose an installation method"),
                Lang("起源引擎游戏（如半条命 2）需要装到 bin 子目录", "Source engine games (e.g. Half-Life 2) must be installed into the bin subfolder"),
                new List<(string, string, string)>
                {
                    ("std", Lang("通用安装", "Standard install"), Lang("安装到游戏 exe 目录", "Install into the game exe folder")),
                    ("src", Lang("起源引擎安装", "Source engine install"), Lang("安装到 bin 子目录", "Install into the bin subfolder")),
                });
            if (sub == null) return;
            // "src" sets the subfolder to "bin"; "std" keeps the empty default.
            if (sub == "src") installSubDir = "bin";

            var bits = await ShowChoiceAsync(Lang("选择游戏位数", "Choose the game architecture"),
                Lang("老 DX9 游戏多为 32 位", "Older DX9 games are usually 32-bit"),
                new List<(string, string, string)>
                {
                    ("32", Lang("32 位游戏", "32-bit game"), Lang("老 DX9 游戏选这个", "Choose this for older DX9 games")),
                    ("64", Lang("64 位游戏", "64-bit game"), Lang("现代游戏选这个", "Choose this for modern games")),
                });
            if (bits == null) return;
            // Only an explicit "32" marks the game as 32-bit.
            is32bit = bits == "32";
        }

        var gpuChoice = await ShowChoiceAsync(Lang("选择显卡型号", "Choose a GPU model"),
            Lang("用于安装对应显卡的 DLSS NR 模型", "Used to install the matching DLSS NR model"),
            new List<(string, string, string)>
            {
                ("2030", Lang("RTX 20/30 系", "RTX 20/30 series"), Lang("适用于 RTX 20 系和 30 系显卡", "For RTX 20 and 30 series cards")),
                ("40", Lang("RTX 40 系", "RTX 40 series"), Lang("适用于 RTX 40 系显卡", "For RTX 40 series cards")),
                ("50", Lang("RTX 50 系", "RTX 50 series"), Lang("适用于 RTX 50 系显卡", "For RTX 50 series cards")),
            });
        // gpuChoice is "2030", "40" or "50" and is passed unchanged to the NR model installer.
        if (gpuChoice == null) return;

        ShowProgress(Lang("正在安装 GITC DLSS5 基础文件…", "Installing GITC DLSS5 base files…"));
        bool installed = false;
        string error = "";
        // Only the base step catches locally, so its message can go into the status; if it returns
        // false without throwing, error stays empty and the status gives no reason. An exception
        // from the NR step instead reaches the catch in HandleActionAsync.
        try
        {
            installed = await Task.Run(() => FilePatcher.InstallGITCDLSS5_Base(game, api, installSubDir, is32bit));
        }
        catch (Exception e)
        {
            error = e.Message;
        }
        if (!installed)
        {
            HideProgress();
            PostStatus("基础文件安装失败：" + error);
            return;
        }

        // The NR model step runs only after the base files reported success, reusing the same
        // subfolder.
        ShowProgress(Lang("正在安装对应显卡的 DLSS NR 模型…", "Installing the matching DLSS NR model…"));
        bool nrOk = await Task.Run(() => FilePatcher.InstallGITCDLSS5_DLSSNR(game, gpuChoice, installSubDir));
        HideProgress();

        if (nrOk)
        {
            // The flag and version are recorded only when both steps succeed; a failed NR step
            // leaves the game marked as not enabled.
            game.Dlss5Enabled = true;
            game.GitcVersion = "2.1.0";
            SaveGames();
            PushGames();
            PostSettings();
            PostStatus("GITC DLSS5 2.1.0 安装成功，进游戏按 Home 打开菜单并手动开启 NR（默认关闭）");
        }
        else
        {
            PostStatus("DLSS NR 模型安装失败");
        }
    }

    private async Task RestoreAllAsync(GameInfo game)
    {
        // Any one of the three flags makes a restore worth offering; with none set the user only
        // gets a notice.
        if (!game.FrameGenEnabled && !game.Dlss5Enabled && !game.Dx9Dlss5Enabled)
        {
            await ShowChoiceAsync(Lang("无需还原", "Nothing to restore"), Lang("这个游戏当前没有开启任何补丁。", "No patches are currently enabled for this game."), new List<(string, string, string)> { ("ok", Lang("知道了", "Got it"), "") });
            return;
        }

        var choice = await ShowChoiceAsync(Lang("一键还原", "Restore everything"),
            Lang("将删除多帧生成与 DLSS5 的补丁文件并恢复备份，确定继续吗？", "This will remove frame generation and DLSS5 patch files and restore backups. Continue?"),
            new List<(string, string, string)>
            {
                ("yes", Lang("确定还原", "Restore"), Lang("恢复全部原始文件", "Restore all original files")),
                ("no", Lang("取消", "Cancel"), Lang("保持现状", "Keep everything as is")),
            });
        if (choice != "yes") return;

        ShowProgress(Lang("正在还原…", "Restoring…"));
        // Each restorer runs in its own try with errors swallowed, so a failing frame-gen restore
        // does not stop the DLSS5 one; results are not checked because the flags are re-detected
        // afterwards.
        await Task.Run(() =>
        {
            if (game.FrameGenEnabled) { try { FilePatcher.RestoreFrameGen(game); } catch { } }
            // Both DLSS5 flags are handled by the same restorer.
            if (game.Dlss5Enabled || game.Dx9Dlss5Enabled) { try { FilePatcher.RestoreGITCDLSS5(game); } catch { } }
        });
        HideProgress();

        // Re-detect so the card's chips reflect reality.
        try
        {
            // The exe's folder is passed alongside GamePath, falling back to GamePath when the exe
            // path has no directory part. If re-detection throws, flags already assigned keep
            // their new values, later ones keep their old ones, and the list is still saved.
            string parent = Path.GetDirectoryName(game.ExePath) ?? game.GamePath;
            game.FrameGenEnabled = GameScanner.CheckFrameGenEnabled(game.GamePath, parent);
            game.Dlss5Enabled = GameScanner.CheckDLSS5Enabled(game.GamePath, parent);
            game.Dx9Dlss5Enabled = GameScanner.CheckDX9DLSS5Enabled(game.GamePath, parent);
        }
        catch { }
        SaveGames();
        PushGames();
        PostSettings();
        PostStatus("已还原，状态已重新检测");
    }

    // ------------------------------------------------------------------ running detection

    private async Task DetectRunningAsync()
    {
        List<ProcessDetector.GameProcessInfo> found;
        // A failed process lookup is reported in the status and ends detection.
        try { found = ProcessDetector.GetRunningGames(); }
        catch (Exception e) { PostStatus("检测失败：" + e.Message); return; }

        // Skip ones already in the list, cap at 20 shown.
        var candidates = new List<ProcessDetector.GameProcessInfo>();
        // Each process is compared with every listed game after Norm; for example 25 processes
        // with 3 already listed leave 22 candidates.
        foreach (var p in found)
        {
            bool dup = false;
            foreach (var g in _games) if (Norm(g.ExePath) == Norm(p.ExePath)) { dup = true; break; }
            if (!dup) candidates.Add(p);
        }
        // The list is trimmed to the first 20 in the order returned, so 22 candidates become 20.
        if (candidates.Count > 20) candidates = candidates.GetRange(0, 20);

        if (candidates.Count == 0)
        {
            await ShowChoiceAsync(Lang("没有检测到", "Nothing detected"),
                Lang("没有发现可添加的运行中游戏进程。已经在列表里的游戏不会重复显示。", "No running game processes were found. Games already in the list are not shown again."),
                new List<(string, string, string)> { ("ok", Lang("知道了", "Got it"), "") });
            return;
        }

        var options = new List<DialogOption>();
        // Option values are "i" plus the candidate index, "i0" to "i19" at most, so the reply maps
        // straight back to candidates.
        for (int i = 0; i < candidates.Count; i++)
        {
            var p = candidates[i];
            string desc = Path.GetFileName(p.ExePath);
            // The description reads as window title, file name and memory, e.g. "Title  ·
            // game.exe  ·  2048 MB", and the title part is left out when it is empty.
            if (p.WindowTitle.Length > 0) desc = p.WindowTitle + "  ·  " + desc;
            desc = desc + "  ·  " + p.MemoryMB.ToString() + " MB";
            options.Add(new DialogOption { Value = "i" + i.ToString(), Label = p.GameName, Desc = desc, Icon = p.IconDataUrl });
        }
        options.Add(new DialogOption { Value = "cancel", Label = Lang("先不添加", "Don't add"), Desc = Lang("不会修改列表", "The list will not be changed") });

        var picked = await ShowDialogAsync(
            Lang("检测到 " + candidates.Count.ToString() + " 个运行中的程序", candidates.Count.ToString() + " running programs detected"),
            Lang("选择要添加进列表的游戏（按游戏特征和内存排序）：", "Select games to add to the list (sorted by game traits and memory):"),
            options);

        // A dismissed dialog (null) or the "cancel" option leaves the list unchanged.
        if (picked == null || picked == "cancel") return;

        // Strips the "i" prefix, so "i3" gives index 3 into the same candidates list the options
        // were built from.
        int idx = int.Parse(picked.Substring(1));
        // The second argument is passed as false; a null result means the scanner did not accept
        // the exe as a game.
        var added = GameScanner.AddGameByExe(candidates[idx].ExePath, false);
        if (added == null)
        {
            PostStatus("添加失败，这个 exe 没能识别成游戏");
            return;
        }
        // The scanned entry is checked again with IsDuplicate, since detection does not take _busy
        // and the list may have changed while the dialog waited.
        if (IsDuplicate(added))
        {
            PostStatus("这个游戏已经在列表里了");
            return;
        }
        _games.Add(added);
        SaveGames();
        PushGames();
        PostStatus("已添加：" + GameDisplayName(added));

        // The closing notice reminds the user to quit the running game before patching, because
        // its files are still open.
        await ShowChoiceAsync(Lang("游戏正在运行", "Game is running"),
            Lang("已添加：" + added.Name + "\n\n请先在游戏设置里开启 DLSS / 帧生成，然后完全退出游戏，再安装补丁；文件被占用会导致安装失败。", "Added: " + added.Name + "\n\nEnable DLSS / frame generation in the game settings first, then fully exit the game before installing the patch; locked files will cause installation to fail."),
            new List<(string, string, string)> { ("ok", Lang("知道了", "Got it"), "") });
    }
}
