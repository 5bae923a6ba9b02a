/*
 * Handles page requests to reset or patch a game's Smooth Motion setup and to install, switch,
 * restore or inspect HSF for it. Most handlers follow the same path: read the "exe" field from the
 * JSON message, resolve it against _games with Norm on both sides, run the service call (often on
 * the thread pool), post a status and, on failure, an error message, then refresh the state the
 * page shows. The _smoothBusy flag guards only the Smooth Motion reset. _hsfBusy and
 * _hsfRefreshPending merge overlapping HSF refreshes into one rerun. _hsfLaunchPadJobs tracks
 * LaunchPad downloads by job id so they can be reported as progress and cancelled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using DLSSFrameGenEnabler_WinUI3.Models;
using DLSSFrameGenEnabler_WinUI3.Services;

namespace WebUI.Beta;

public partial class MainForm
{
    /// <summary>
    /// Resets a game's Smooth Motion settings and retries with elevation when the first attempt
    /// reports a permission problem. A second request made while one is running is refused with a
    /// status message, not queued.
    /// </summary>
    private async Task ResetSmoothMotionAsync(JsonElement root)
    {
        if (_smoothBusy)
        {
            PostStatus(Lang("Smooth Motion 正在处理，请稍候", "Smooth Motion is busy, please wait"));
            return;
        }

        // A missing or null "exe" becomes an empty string, which only matches a game whose
        // normalised path is also empty. Otherwise the first game whose normalised path equals it
        // is used.
        var exe = root.TryGetProperty("exe", out var exeProp) ? exeProp.GetString() ?? "" : "";
        GameInfo? game = null;
        foreach (var item in _games)
            if (Norm(item.ExePath) == Norm(exe)) { game = item; break; }
        if (game is null)
        {
            PostStatus(Lang("找不到这个游戏，请刷新列表后重试", "Game not found, refresh the list and try again"));
            return;
        }

        // The flag is set only after the game is found, so a lookup failure never leaves it stuck.
        // The finally block below clears it on every exit from the try, including the early return
        // when elevation is declined.
        _smoothBusy = true;
        SmoothMotionNvapi.ApplyResult result;
        try
        {
            // Reset runs on the thread pool so the UI thread stays responsive during the call.
            result = await Task.Run(() => SmoothMotionNvapi.Reset(game.ExePath, game.Name));
            // Elevation is tried only when this process is not already elevated and the warning
            // contains either the "-137" marker or the administrator-permission phrase. Any other
            // warning is kept as a normal result.
            if (!IsProcessElevated() && !string.IsNullOrWhiteSpace(result.Warning) &&
                (result.Warning.Contains("-137") || result.Warning.Contains("管理员权限")))
            {
                var elevated = await RunElevatedSmoothResetAsync(game);
                // A null result from the elevated run is treated as the user declining the UAC
                // prompt. The error is posted with the exe so the page can tie it to the right
                // game, and the refresh is skipped.
                if (elevated is null)
                {
                    PostJson(new { type = "smoothError", error = Lang("恢复 Enabled APIs 需要管理员权限，已取消。请重新操作并在 UAC 提示里点击“是”。", "Administrator permission is required to reset Enabled APIs. Try again and choose Yes in the UAC prompt."), exe = game.ExePath });
                    PostStatus(Lang("Smooth Motion 未完全恢复：需要管理员权限", "Smooth Motion not fully reset: administrator permission required"));
                    return;
                }
                // The elevated result replaces the first one, so the success check below reflects
                // the elevated attempt.
                result = elevated;
            }
        }
        catch (Exception ex)
        {
            // An exception from either attempt becomes a failed result carrying its message, so it
            // reaches the same error path as a reported failure.
            result = new SmoothMotionNvapi.ApplyResult { Error = ex.Message };
        }
        finally { _smoothBusy = false; }

        if (result.Success)
        {
            // When a warning is present, it is shown as-is in both languages, because the same
            // text is passed for each. Otherwise the fixed "restored to default" text is shown.
            PostStatus(Lang(string.IsNullOrWhiteSpace(result.Warning) ? "已恢复 Smooth Motion 默认" : result.Warning,
                            string.IsNullOrWhiteSpace(result.Warning) ? "Smooth Motion restored to default" : result.Warning));
            await RefreshSmoothMotionAsync();
        }
        else
        {
            PostJson(new { type = "smoothError", error = result.Error, exe = game.ExePath });
            PostStatus(Lang("恢复默认失败：" + result.Error, "Restore failed: " + result.Error));
        }
    }

    /// <summary>
    /// Deploys the bundled Smooth Motion mod for the given game, choosing files by the series of
    /// the primary GPU. Deploy runs on the calling thread, and its returned text is posted as the
    /// status whether it succeeded or not. There is no busy guard here.
    /// </summary>
    private async Task DeploySmoothMotionModAsync(JsonElement root)
    {
        var exe = root.TryGetProperty("exe", out var exeProp) ? exeProp.GetString() ?? "" : "";
        GameInfo? game = null;
        foreach (var item in _games)
            if (Norm(item.ExePath) == Norm(exe)) { game = item; break; }
        if (game is null)
        {
            PostStatus(Lang("找不到这个游戏，请刷新列表后重试", "Game not found, refresh the list and try again"));
            return;
        }

        var gpu = GpuDetector.DetectPrimaryGpu();
        var status = SmoothMotionModService.Deploy(game.ExePath, gpu.Series);
        PostStatus(status);
        await RefreshSmoothMotionAsync();
    }

    /// <summary>
    /// Undoes the mod deployment for the game and posts whatever text Restore returns, then
    /// refreshes the Smooth Motion state.
    /// </summary>
    private async Task RestoreSmoothMotionModAsync(JsonElement root)
    {
        var exe = root.TryGetProperty("exe", out var exeProp) ? exeProp.GetString() ?? "" : "";
        GameInfo? game = null;
        foreach (var item in _games)
            if (Norm(item.ExePath) == Norm(exe)) { game = item; break; }
        if (game is null)
        {
            PostStatus(Lang("找不到这个游戏，请刷新列表后重试", "Game not found, refresh the list and try again"));
            return;
        }

        var status = SmoothMotionModService.Restore(game.ExePath);
        PostStatus(status);
        await RefreshSmoothMotionAsync();
    }

    /// <summary>
    /// Opens the fixed driver log folder in Explorer. The folder is not created here, so a missing
    /// folder only produces a hint to run the game once with Smooth Motion on.
    /// </summary>
    private void OpenSmoothMotionLog()
    {
        const string dir = @"C:\NvPresent";
        if (!Directory.Exists(dir))
        {
            PostStatus(Lang("日志目录还不存在。先在游戏里开启 Smooth Motion 并运行一次，驱动才会创建 C:\\NvPresent。", "The log folder does not exist yet. Enable Smooth Motion and run the game once; the driver will create C:\\NvPresent."));
            return;
        }
        try
        {
            // The path is wrapped in quotes so a folder name with spaces reaches Explorer as one
            // argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            PostStatus(Lang("打开日志目录失败：" + ex.Message, "Failed to open log folder: " + ex.Message));
        }
    }

    /// <summary>
    /// Opens the bundled patch folder named by SmoothMotionModService.PatchRoot. A missing folder
    /// is reported as an incomplete package instead of being created.
    /// </summary>
    private void OpenSmoothMotionModFolder()
    {
        var dir = SmoothMotionModService.PatchRoot;
        if (!Directory.Exists(dir))
        {
            PostStatus(Lang("内置补丁目录不存在：" + dir + "。请重新安装完整软件包。", "Built-in patch folder does not exist: " + dir + ". Please reinstall the complete package."));
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            PostStatus(Lang("打开补丁目录失败：" + ex.Message, "Failed to open patch folder: " + ex.Message));
        }
    }

    /// <summary>
    /// The per-user folder under LocalApplicationData is preferred. The fixed driver log folder is
    /// the fallback, and the hint is shown only when neither exists.
    /// </summary>
    private void OpenSmoothMotionModLog()
    {
        var rtxmfgLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RTXMFG");
        var dir = Directory.Exists(rtxmfgLog) ? rtxmfgLog : @"C:\NvPresent";
        if (!Directory.Exists(dir))
        {
            PostStatus(Lang("还没有 Mod 日志目录。先部署 RTX30 补丁并运行一次游戏；RTX30 会在 %LOCALAPPDATA%\\RTXMFG 创建日志，官方驱动日志在 C:\\NvPresent。", "No Mod log folder yet. Deploy the RTX30 patch and run the game once; RTX30 creates logs in %LOCALAPPDATA%\\RTXMFG, official driver logs are in C:\\NvPresent."));
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            PostStatus(Lang("打开 Mod 日志目录失败：" + ex.Message, "Failed to open Mod log folder: " + ex.Message));
        }
    }

    /// <summary>
    /// Builds the full HSF state for the page and posts it as one "hsfState" message. Calls that
    /// arrive while a refresh is running set _hsfRefreshPending and return at once, so any number
    /// of them collapse into a single rerun after the current one finishes.
    /// </summary>
    private async Task RefreshHsfAsync()
    {
        if (_hsfBusy)
        {
            _hsfRefreshPending = true;
            return;
        }

        _hsfBusy = true;

        try
        {
            // Package and GPU details are read once per refresh. Status is then queried for each
            // game in _games in list order.
            var pkg = HsfService.GetPackageInfo();
            var gpu = GpuDetector.DetectPrimaryGpu();
            var status = new List<object?>();
            var installed = 0;
            foreach (var game in _games)
            {
                var item = HsfService.GetStatus(game.ExePath, game);
                // Only fully installed games are counted. Partial or conflicting installs are sent
                // in the per-game list but not added to supportedGames.
                if (item.Installed) installed++;
                status.Add(new
                {
                    path = game.ExePath,
                    name = GameDisplayName(game),
                    installed = item.Installed,
                    partial = item.Partial,
                    conflict = item.Conflict,
                    canInstall = item.CanInstall,
                    arch = item.Arch,
                    api = item.Api,
                    installDir = item.InstallDir,
                    installMode = item.InstallMode,
                    isSourceEngine = item.IsSourceEngine,
                    reShadePresent = item.ReShadePresent,
                    reShadeReady = item.ReShadeReady,
                    reShadeProxy = item.ReShadeProxy,
                    reShadeVersion = item.ReShadeVersion,
                    reShadeKind = item.ReShadeKind,
                    message = item.Message,
                    hsfVersion = item.HsfVersion,
                    installedLanguage = item.InstalledLanguage,
                    desiredLanguage = item.DesiredLanguage,
                    languageMismatch = item.LanguageMismatch,
                    launchPadInstalled = item.LaunchPadInstalled,
                    lumeniteDetected = item.LumeniteDetected,
                    flowSourceName = item.FlowSourceName,
                    mfgUnlockerInstalled = item.MfgUnlockerInstalled,
                    canInstallLaunchPad = item.CanInstallLaunchPad,
                    canInstallMfgUnlocker = item.CanInstallMfgUnlocker,
                });
            }

            var menuLanguage = HsfService.GetMenuLanguageMode();
            var desiredMenuLanguage = HsfService.DesiredMenuLanguage;
            var useEnglishMenu = HsfService.UseEnglishMenu();
            var hsfStatus = new
            {
                ready = pkg.Ready,
                version = pkg.Version,
                error = pkg.Error,
                addon64Ready = pkg.Addon64Ready,
                addon32Ready = pkg.Addon32Ready,
                addon64Size = pkg.Addon64Size,
                addon32Size = pkg.Addon32Size,
                addon64Sha256 = pkg.Addon64Sha256,
                addon32Sha256 = pkg.Addon32Sha256,
                originalAddon64Ready = pkg.OriginalAddon64Ready,
                originalAddon32Ready = pkg.OriginalAddon32Ready,
                originalAddon64Size = pkg.OriginalAddon64Size,
                originalAddon32Size = pkg.OriginalAddon32Size,
                originalAddon64Sha256 = pkg.OriginalAddon64Sha256,
                originalAddon32Sha256 = pkg.OriginalAddon32Sha256,
                reShade64Ready = pkg.ReShade64Ready,
                reShade32Ready = pkg.ReShade32Ready,
                mfgUnlockerReady = pkg.MfgUnlockerReady,
                mfgUnlockerSize = pkg.MfgUnlockerSize,
                mfgUnlockerVersion = pkg.MfgUnlockerVersion,
                mfgUnlockerUrl = "https://github.com/martymcmodding/iMMERSE",
                supportedGames = installed,
            };
            // The GPU flags are derived from the series string. For example, "RTX30" sets
            // rtx20To40 and leaves rtx50 false. supportsBatch also requires IsNvidia, so a
            // matching series alone is not enough.
            PostJson(new
            {
                type = "hsfState",
                menuLanguage,
                desiredMenuLanguage,
                useEnglishMenu,
                hsf = hsfStatus,
                gpu = new
                {
                    name = gpu.Name,
                    series = gpu.Series,
                    isNvidia = gpu.IsNvidia,
                    rtx50 = gpu.Series == "RTX50",
                    rtx20To40 = gpu.Series is "RTX20" or "RTX30" or "RTX40",
                    supportsBatch = gpu.IsNvidia && gpu.Series is "RTX20" or "RTX30" or "RTX40" or "RTX50"
                },
                games = status
            });
        }
        catch (Exception ex)
        {
            // Any exception while building the state becomes a single "hsfError" message. No
            // partial state is posted.
            PostJson(new { type = "hsfError", error = ex.Message });
        }
        finally
        {
            // The flag is cleared before the pending check, so the rerun below can pass the busy
            // guard. The pending flag is cleared before the rerun starts, so requests made during
            // the rerun queue one more pass.
            _hsfBusy = false;
            if (_hsfRefreshPending)
            {
                _hsfRefreshPending = false;
                // The rerun is not awaited. Any failure inside it is reported through its own
                // catch block.
                _ = RefreshHsfAsync();
            }
        }
    }

    /// <summary>
    /// Installs HSF into the game on the thread pool, reports the result, and then refreshes the
    /// HSF state whether the install succeeded or failed.
    /// </summary>
    private async Task InstallHsfAsync(JsonElement root)
    {
        var exe = root.TryGetProperty("exe", out var exeProp) ? exeProp.GetString() ?? "" : "";
        var game = FindGameByExe(exe);
        if (game is null)
        {
            PostStatus(Lang("找不到这个游戏，请刷新列表后重试", "Game not found, refresh the list and try again"));
            return;
        }

        PostStatus(Lang("正在安装 HSF…", "Installing HSF…"));
        var result = await Task.Run(() => HsfService.Install(game));
        if (result.Success)
        {
            PostStatus(result.Message);
        }
        else
        {
            PostJson(new { type = "hsfError", error = result.Error, exe = game.ExePath });
            PostStatus(Lang("HSF 安装失败：" + result.Error, "HSF install failed: " + result.Error));
        }
        await RefreshHsfAsync();
    }

    /// <summary>
    /// Changes a game's HSF menu language by saving the requested language and reinstalling HSF.
    /// </summary>
    private async Task SwitchHsfLanguageAsync(JsonElement root)
    {
        var exe = root.TryGetProperty("exe", out var exeProp) ? exeProp.GetString() ?? "" : "";
        var desiredLanguage = root.TryGetProperty("lang", out var langProp)
            ? langProp.GetString() ?? ""
            : "";
        var game = FindGameByExe(exe);
        if (game is null)
        {
            PostStatus(Lang("找不到这个游戏，请刷新列表后重试", "Game not found, refresh the list and try again"));
            return;
        }

        // Only "en-US" and "zh-CN" are taken as given. Any other value, including a missing one,
        // toggles the installed language: an installed "en-US" becomes "zh-CN", and anything else,
        // including no language, becomes "en-US".
        if (desiredLanguage != "en-US" && desiredLanguage != "zh-CN")
        {
            var current = HsfService.GetStatus(game.ExePath, game).InstalledLanguage;
            desiredLanguage = current == "en-US" ? "zh-CN" : "en-US";
        }

        // The setting is stored as 2 for English and 1 for Chinese. It is saved and sent to the
        // page before the reinstall, so it stays changed even if the reinstall fails.
        _settings.HsfMenuLanguage = desiredLanguage == "en-US" ? 2 : 1;
        _settings.Save();
        PostSettings();
        PostStatus(Lang("正在切换 HSF 菜单语言…", "Switching HSF menu language…"));
        var result = await Task.Run(() => HsfService.Install(game));
        if (result.Success)
        {
            PostStatus(result.Message);
        }
        else
        {
            PostJson(new { type = "hsfError", error = result.Error, exe = game.ExePath });
            PostStatus(Lang("HSF 菜单语言切换失败：" + result.Error, "HSF menu language switch failed: " + result.Error));
        }
        await RefreshHsfAsync();
    }

    /// <summary>
    /// Stores where HSF should be installed for a game. A missing mode defaults to "auto". Values
    /// other than "bin" and "root" are stored as given and reported as automatic.
    /// </summary>
    private void SetHsfInstallMode(JsonElement root)
    {
        var exe = root.TryGetProperty("exe", out var exeProp) ? exeProp.GetString() ?? "" : "";
        var mode = root.TryGetProperty("mode", out var modeProp) ? modeProp.GetString() ?? "auto" : "auto";
        var game = FindGameByExe(exe);
        if (game is null)
        {
            PostStatus(Lang("找不到这个游戏，请刷新列表后重试", "Game not found, refresh the list and try again"));
            return;
        }
        var current = HsfService.GetStatus(game.ExePath, game);
        // The location can only change while nothing is installed. A partial install also blocks
        // it, so files are not left behind in the old location.
        if (current.Installed || current.Partial)
        {
            PostStatus(Lang("请先还原 HSF，再修改安装目录。", "Restore HSF before changing the install directory."));
            return;
        }
        // "bin" is accepted if a bin folder exists under either GamePath or the exe's own folder.
        // A null GamePath is treated as an empty path.
        if (mode == "bin")
        {
            string gameRoot = Path.GetDirectoryName(game.ExePath) ?? "";
            bool gameBin = Directory.Exists(Path.Combine(game.GamePath ?? "", "bin"));
            bool exeBin = Directory.Exists(Path.Combine(gameRoot, "bin"));
            if (!gameBin && !exeBin)
            {
                PostStatus(Lang("这个游戏没有 bin 目录，无法强制安装到 bin。", "This game has no bin folder; cannot force installation into bin."));
                return;
            }
        }
        game.HsfInstallMode = mode;
        SaveGames();
        PostStatus(mode == "bin"
            ? Lang("HSF 安装目录已改为 bin。", "HSF install directory set to bin.")
            : mode == "root"
                ? Lang("HSF 安装目录已改为游戏根目录。", "HSF install directory set to game root.")
                : Lang("HSF 安装目录已恢复自动识别。", "HSF install directory set back to automatic."));
        // The mode is already saved here, so the refresh is started without waiting for it.
        _ = RefreshHsfAsync();
    }

    /// <summary>
    /// Downloads and installs LaunchPad for a game that already has HSF fully installed. Progress
    /// goes through the shared download page under a job kept in _hsfLaunchPadJobs until the
    /// download finishes, fails or is cancelled.
    /// </summary>
    private async Task InstallHsfLaunchPadAsync(JsonElement root)
    {
        var exe = root.TryGetProperty("exe", out var exeProp) ? exeProp.GetString() ?? "" : "";
        var game = FindGameByExe(exe);
        if (game is null)
        {
            PostStatus(Lang("找不到这个游戏，请刷新列表后重试", "Game not found, refresh the list and try again"));
            return;
        }
        var status = HsfService.GetStatus(game.ExePath, game);
        if (!status.Installed)
        {
            // The error text in this message is the Chinese one whatever the UI language is. Only
            // the status line below is translated.
            PostJson(new { type = "hsfError", error = "请先安装 HSF，再安装 LaunchPad 光流源。", exe = game.ExePath });
            PostStatus(Lang("请先安装 HSF，再安装 LaunchPad 光流源。", "Install HSF before installing the LaunchPad optical-flow source."));
            return;
        }
        if (status.LaunchPadInstalled)
        {
            PostStatus(Lang("LaunchPad 光流源已经安装。", "LaunchPad optical-flow source is already installed."));
            await RefreshHsfAsync();
            return;
        }
        // The job id is built from the normalised exe path. A second request for the same game
        // while its download is running finds the existing job, and the page is sent to the
        // Downloads page instead of starting a new download.
        var jobId = "hsf-launchpad:" + Norm(game.ExePath);
        if (_hsfLaunchPadJobs.ContainsKey(jobId))
        {
            PostJson(new { type = "navigate", page = "download" });
            PostStatus(Lang("LaunchPad 正在下载，请到下载页面查看进度。", "LaunchPad is already downloading. Check the Downloads page for progress."));
            return;
        }

        var job = new LaunchPadDownloadJob
        {
            Id = jobId,
            GameExe = game.ExePath,
            GameName = GameDisplayName(game),
            FileName = "iMMERSE LaunchPad · " + GameDisplayName(game),
            TargetPath = Path.GetDirectoryName(game.ExePath) ?? ""
        };
        // The job is registered before the download starts, so a cancel request for this id can
        // find it at any point during the download.
        _hsfLaunchPadJobs[jobId] = job;
        PostStatus(Lang("正在从 iMMERSE 官方 GitHub 下载 LaunchPad…", "Downloading LaunchPad from the official iMMERSE GitHub…"));
        PostLaunchPadDownloadState(job, "downloading", navigate: true);

        // DateTime.MinValue makes the first report always pass the 300 ms throttle.
        var lastReport = DateTime.MinValue;
        // Progress<T> raises its callback on the synchronization context captured here, so job
        // fields are updated where the handlers run. Reports are throttled to one every 300 ms.
        // For example, reports at 0, 100 and 350 ms post at 0 and 350 only. A report with zero
        // bytes downloaded always posts.
        var progress = new Progress<HsfService.LaunchPadProgress>(p =>
        {
            // Late progress reports are ignored after the job has ended, so they cannot overwrite
            // the final state the page received.
            if (job.Completed || job.Cancelled) return;
            job.DownloadedBytes = p.DownloadedBytes;
            job.TotalBytes = p.TotalBytes;
            var now = DateTime.UtcNow;
            if ((now - lastReport).TotalMilliseconds < 300 && job.DownloadedBytes > 0) return;
            lastReport = now;
            PostLaunchPadDownloadState(job, "downloading");
        });

        HsfService.InstallResult result;
        try
        {
            // The job's cancellation token is passed in, so CancelHsfLaunchPadDownload can stop
            // the download.
            result = await HsfService.InstallLaunchPadAsync(game, progress, job.Cts.Token);
        }
        catch (Exception ex)
        {
            result = new HsfService.InstallResult { Success = false, Error = ex.Message };
        }

        // Cancellation is checked before the result, so a cancelled job is reported as cancelled
        // whether the install call then failed, threw or returned normally.
        if (job.Cancelled)
        {
            PostLaunchPadDownloadState(job, "cancelled");
            _hsfLaunchPadJobs.Remove(jobId);
            PostStatus(Lang("已取消 LaunchPad 下载。", "LaunchPad download cancelled."));
            await RefreshHsfAsync();
            return;
        }

        if (result.Success)
        {
            job.Completed = true;
            // If the total size was never known, the downloaded count is used so the page shows
            // 100 percent. For example, total 0 and downloaded 3,000,000 give 3,000,000 for both.
            if (job.TotalBytes <= 0) job.TotalBytes = job.DownloadedBytes;
            job.DownloadedBytes = job.TotalBytes;
            PostLaunchPadDownloadState(job, "completed");
            PostStatus(result.Message);
        }
        else
        {
            job.Completed = true;
            PostLaunchPadDownloadState(job, "failed", error: result.Error);
            PostJson(new { type = "hsfError", error = result.Error, exe = game.ExePath });
            PostStatus(Lang("LaunchPad 安装失败：" + result.Error, "LaunchPad install failed: " + result.Error));
        }
        // The job is removed only after its final state is posted, so a new request for the same
        // game is rejected until then.
        _hsfLaunchPadJobs.Remove(jobId);
        await RefreshHsfAsync();
    }

    /// <summary>
    /// Sends one "downloadState" message for a LaunchPad job. Percent is capped at 100 and is 0
    /// when the total is unknown. For example, 5,000,000 of 20,000,000 bytes gives 25. Speed is the
    /// average since StartedAt. It is computed only while downloading and after more than one
    /// second, which avoids large values from a very short interval.
    /// </summary>
    private void PostLaunchPadDownloadState(LaunchPadDownloadJob job, string status, bool navigate = false, string? error = null)
    {
        var percent = job.TotalBytes > 0 ? Math.Min(100.0, job.DownloadedBytes * 100.0 / job.TotalBytes) : 0;
        var speed = 0.0;
        if (status == "downloading" && job.DownloadedBytes > 0)
        {
            var seconds = (DateTime.UtcNow - job.StartedAt).TotalSeconds;
            if (seconds > 1) speed = job.DownloadedBytes / seconds;
        }
        PostJson(new
        {
            type = "downloadState",
            id = job.Id,
            kind = "hsfLaunchPad",
            status,
            navigate,
            fileName = job.FileName,
            targetPath = job.TargetPath,
            downloadPath = "",
            totalBytes = job.TotalBytes,
            downloadedBytes = job.DownloadedBytes,
            percent,
            speedBytesPerSecond = speed,
            error
        });
    }

    /// <summary>
    /// Ignores unknown ids and jobs that have already ended. The Cancelled flag is set before the
    /// token is cancelled, so InstallHsfLaunchPadAsync sees it when the awaited call returns.
    /// </summary>
    private void CancelHsfLaunchPadDownload(string id)
    {
        if (!_hsfLaunchPadJobs.TryGetValue(id, out var job) || job.Cancelled || job.Completed) return;
        job.Cancelled = true;
        try { job.Cts.Cancel(); } catch { }
    }

    /// <summary>
    /// Installs MFG-Unlocker for the game on the thread pool, then refreshes. Unlike LaunchPad,
    /// this handler does not first check that HSF is installed.
    /// </summary>
    private async Task InstallHsfMfgAsync(JsonElement root)
    {
        var exe = root.TryGetProperty("exe", out var exeProp) ? exeProp.GetString() ?? "" : "";
        var game = FindGameByExe(exe);
        if (game is null)
        {
            PostStatus(Lang("找不到这个游戏，请刷新列表后重试", "Game not found, refresh the list and try again"));
            return;
        }

        PostStatus(Lang("正在把 MFG-Unlocker 放入 HSF helper 的 mods 目录…", "Installing MFG-Unlocker into the HSF helper mods folder…"));
        var result = await Task.Run(() => HsfService.InstallMfgUnlocker(game));
        if (result.Success)
        {
            PostStatus(result.Message);
        }
        else
        {
            PostJson(new { type = "hsfError", error = result.Error, exe = game.ExePath });
            PostStatus(Lang("MFG-Unlocker 安装失败：" + result.Error, "MFG-Unlocker install failed: " + result.Error));
        }
        await RefreshHsfAsync();
    }

    /// <summary>
    /// Removes HSF from the game on the thread pool and refreshes whatever the outcome. A
    /// successful restore is what lets SetHsfInstallMode change the location again.
    /// </summary>
    private async Task RestoreHsfAsync(JsonElement root)
    {
        var exe = root.TryGetProperty("exe", out var exeProp) ? exeProp.GetString() ?? "" : "";
        var game = FindGameByExe(exe);
        if (game is null)
        {
            PostStatus(Lang("找不到这个游戏，请刷新列表后重试", "Game not found, refresh the list and try again"));
            return;
        }

        var result = await Task.Run(() => HsfService.Restore(game));
        if (result.Success)
        {
            PostStatus(result.Message);
        }
        else
        {
            PostJson(new { type = "hsfError", error = result.Error, exe = game.ExePath });
            PostStatus(Lang("HSF 还原失败：" + result.Error, "HSF restore failed: " + result.Error));
        }
        await RefreshHsfAsync();
    }

    /// <summary>
    /// Returns the first game whose normalised exe path matches, or null. If two entries normalise
    /// to the same path, the later one is never returned.
    /// </summary>
    private GameInfo? FindGameByExe(string exe)
    {
        foreach (var game in _games)
            if (Norm(game.ExePath) == Norm(exe)) return game;
        return null;
    }

    /// <summary>
    /// Opens the bundled HSF folder named by HsfService.PatchRoot. A missing folder is reported as
    /// an incomplete package.
    /// </summary>
    private void OpenHsfPatchFolder()
    {
        var dir = HsfService.PatchRoot;
        if (!Directory.Exists(dir))
        {
            PostStatus(Lang("内置 HSF 补丁目录不存在：" + dir + "。请重新安装完整软件包。", "Built-in HSF folder does not exist: " + dir + ". Please reinstall the complete package."));
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            PostStatus(Lang("打开 HSF 补丁目录失败：" + ex.Message, "Failed to open the HSF patch folder: " + ex.Message));
        }
    }

    /// <summary>
    /// Opens the folder that contains the game's exe, which may differ from the HSF install folder
    /// chosen by the install mode.
    /// </summary>
    private void OpenHsfGameFolder(JsonElement root)
    {
        var exe = root.TryGetProperty("exe", out var exeProp) ? exeProp.GetString() ?? "" : "";
        var game = FindGameByExe(exe);
        if (game is null)
        {
            PostStatus(Lang("找不到这个游戏", "Game not found"));
            return;
        }
        var dir = Path.GetDirectoryName(game.ExePath) ?? "";
        if (!Directory.Exists(dir))
        {
            PostStatus(Lang("游戏目录不存在", "Game folder not found"));
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            PostStatus(Lang("打开游戏目录失败：" + ex.Message, "Failed to open the game folder: " + ex.Message));
        }
    }

    /// <summary>
    /// Looks for the log file named "ReShade.log" next to the game's exe. If it exists, it is
    /// opened in Notepad. Otherwise a hint is posted and, if the folder exists, the folder is
    /// opened in Explorer instead, so the user still lands somewhere useful.
    /// </summary>
    private void OpenHsfLog(JsonElement root)
    {
        var exe = root.TryGetProperty("exe", out var exeProp) ? exeProp.GetString() ?? "" : "";
        var game = FindGameByExe(exe);
        if (game is null)
        {
            PostStatus(Lang("找不到这个游戏", "Game not found"));
            return;
        }
        var dir = Path.GetDirectoryName(game.ExePath) ?? "";
        var log = Path.Combine(dir, "ReShade.log");
        if (!File.Exists(log))
            PostStatus(Lang("ReShade 还没有生成日志。先进游戏按 Home 打开 ReShade 菜单，确认 Add-ons 里 HSF 已启用，再回来看。", "ReShade has not created a log yet. Launch the game, press Home, confirm HSF is enabled in Add-ons, then check again."));
        try
        {
            if (File.Exists(log))
                Process.Start(new ProcessStartInfo("notepad.exe", $"\"{log}\"") { UseShellExecute = true });
            else if (Directory.Exists(dir))
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            PostStatus(Lang("打开 HSF 日志失败：" + ex.Message, "Failed to open the HSF log: " + ex.Message));
        }
    }

    /// <summary>
    /// Returns the stored name unless the UI is in English. In English, a database name for the exe
    /// is preferred, and if it is blank, EnglishFallback builds one from the stored name, the exe
    /// path and its folder.
    /// </summary>
    private static string GameDisplayName(GameInfo game)
    {
        if (!Translator.IsEnglish) return game.Name;
        var dbName = GameNameDatabase.GetGameName(game.ExePath, true);
        if (!string.IsNullOrWhiteSpace(dbName)) return dbName!;
        var dir = Path.GetDirectoryName(game.ExePath) ?? "";
        return GameNameDatabase.EnglishFallback(game.Name, game.ExePath, dir);
    }
}
