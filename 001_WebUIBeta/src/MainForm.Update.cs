/*
 * Checks for a newer release, downloads its package with pause, resume and cancel, and hands the
 * finished file to an external installer. CheckUpdateAsync reads a version document, compares it
 * with the running version and offers a choice. DownloadFromGitHubAsync then picks a release and
 * one zip asset from the GitHub releases API and starts a DownloadJob. That job fills the single
 * shared slot _downloadJob. RunDownloadAsync drives DownloadLoopAsync, and PauseDownload and
 * ResumeDownload flip the job's flags and cancel its read token. Every change is pushed to the
 * page as a downloadState message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using DLSSFrameGenEnabler_WinUI3;
using DLSSFrameGenEnabler_WinUI3.Services;

namespace WebUI.Beta
{
    public partial class MainForm
    {
        // ---------------- Update ----------------
        private async Task CheckUpdateAsync(bool manual = false)
        {
            // Network errors, bad JSON and a non-string version all end in the catch. Only a
            // manual check shows them, so the automatic check stays silent.
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                var response = await client.GetStringAsync(_settings.UpdateCheckUrl);
                using var doc = JsonDocument.Parse(response);
                if (!doc.RootElement.TryGetProperty("version", out var versionElement))
                {
                    if (manual) await ShowChoiceAsync(Lang("检查更新", "Check for Updates"), Lang("更新服务器没有返回版本信息，请稍后重试。", "The update server returned no version information. Try again later."), new(){("ok",Lang("知道了","Got it"),"")});
                    return;
                }
                string remote = versionElement.GetString() ?? "";
                // Not newer means CompareVersion gave zero or less against the running version. An
                // empty remote version counts as not newer.
                if (remote.Length == 0 || CompareVersion(remote, Application.ProductVersion) <= 0)
                {
                    if (manual) await ShowChoiceAsync(Lang("检查更新", "Check for Updates"), Lang("当前已是最新版本：V" + Application.ProductVersion, "You're up to date: V" + Application.ProductVersion), new(){("ok",Lang("知道了","Got it"),"")});
                    return;
                }
                // The skip applies only to this exact string, so a later version prompts again.
                if (remote == _settings.SkipUpdateVersion)
                {
                    if (manual) await ShowChoiceAsync(Lang("检查更新", "Check for Updates"), Lang("此版本已设置为不再提示。", "You chose not to be reminded about this version."), new(){("ok",Lang("知道了","Got it"),"")});
                    return;
                }

                string githubUrl = GetGithubUrl(doc.RootElement);
                string choice = await ShowDialogAsync(
                    Lang("发现新版本：" + remote, "New version available: " + remote),
                    Lang("最新版本：" + remote + "\n当前版本：" + Application.ProductVersion + "\n可以下载 GitHub 发行包，或打开项目仓库自行下载。",
                         "Latest version: " + remote + "\nCurrent version: " + Application.ProductVersion + "\nDownload the GitHub release, or open the repository to download it yourself."),
                    new List<DialogOption>{
                        new DialogOption{Value="download",Label=Lang("直接下载（GitHub）","Direct download (GitHub)"),Desc=Lang("从 GitHub Releases 下载最新发行包","Download the latest release asset from GitHub")},
                        new DialogOption{Value="browser",Label=Lang("GitHub（浏览器打开）","GitHub (open in browser)"),Desc=Lang("跳转到项目仓库自行下载","Open the project repository to download it yourself")},
                        new DialogOption{Value="skip",Label=Lang("不再提示","Don't remind again"),Desc=Lang("以后不再提示此版本","Skip this version from now on")},
                    });
                // Any other answer, such as closing the dialog, does nothing.
                if (choice == "download")
                    await DownloadFromGitHubAsync(githubUrl, remote);
                else if (choice == "browser") OpenUrl(githubUrl);
                else if (choice == "skip") { _settings.SkipUpdateVersion = remote; _settings.Save(); }
            }
            catch
            {
                if (manual) await ShowChoiceAsync(Lang("检查更新失败", "Update check failed"), Lang("无法连接更新服务器，请检查网络后重试。", "Could not reach the update server. Check your network and try again."), new(){("ok",Lang("知道了","Got it"),"")});
            }
        }

        private string GetGithubUrl(JsonElement root)
        {
            // Later sources win: downloadUrlGithub overrides the root github field, which
            // overrides downloadLinks.github, which overrides the saved setting. Empty strings are
            // ignored at each step.
            string githubUrl = _settings.GithubUrl;
            if (root.TryGetProperty("downloadLinks", out var downloadLinksEl) && downloadLinksEl.ValueKind == JsonValueKind.Object && downloadLinksEl.TryGetProperty("github", out var githubEl))
            {
                string u = githubEl.GetString() ?? "";
                if (u.Length > 0) githubUrl = u;
            }
            if (root.TryGetProperty("github", out var rootGithubEl))
            {
                string u = rootGithubEl.GetString() ?? "";
                if (u.Length > 0) githubUrl = u;
            }
            if (root.TryGetProperty("downloadUrlGithub", out var downloadUrlGithubEl))
            {
                string u = downloadUrlGithubEl.GetString() ?? "";
                if (u.Length > 0) githubUrl = u;
            }
            return githubUrl;
        }

        private string GetGithubReleasesApi(string githubUrl)
        {
            try
            {
                // Only a github.com address whose first two path segments are owner and repository
                // is rewritten; a page like /owner/repo/tree/main maps to owner/repo's releases
                // endpoint. Anything else, including an unparsable URL, falls back to
                // GithubReleasesApi.
                var uri = new Uri(githubUrl);
                if (uri.Host.Equals("github.com", StringComparison.OrdinalIgnoreCase))
                {
                    string[] parts = uri.AbsolutePath.Trim('/').Split('/');
                    if (parts.Length >= 2 && parts[0].Length > 0 && parts[1].Length > 0)
                        return "https://api.github.com/repos/" + parts[0] + "/" + parts[1] + "/releases";
                }
            }
            catch { }
            return GithubReleasesApi;
        }

        private async Task DownloadFromGitHubAsync(string githubUrl, string? expectedVersion = null)
        {
            try
            {
                // Only one download may exist. If one is running or paused, the page is sent to
                // Downloads instead.
                if (_downloadJob != null && !_downloadJob.Completed)
                {
                    PostJson(new { type = "navigate", page = "download" });
                    PostStatus(Lang("已有下载任务正在进行，请先回到下载页面处理。", "A download is already in progress. Please handle it on the Downloads page."));
                    return;
                }

                PostStatus(Lang("正在从 GitHub 获取下载信息…", "Getting release information from GitHub…"));
                string apiBase = GetGithubReleasesApi(githubUrl);

                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                // The GitHub API rejects requests without a User-Agent.
                client.DefaultRequestHeaders.UserAgent.ParseAdd("DLSSFrameGenEnabler-WebUI/1.76");

                // Only the 20 most recent releases are examined.
                string apiResponse = await client.GetStringAsync(apiBase + "?per_page=20");
                using var doc = JsonDocument.Parse(apiResponse);

                JsonElement releaseToDownload = default;
                bool found = false;
                bool foundExactVersion = expectedVersion is null;
                foreach (var release in doc.RootElement.EnumerateArray())
                {
                    bool pre = release.TryGetProperty("prerelease", out var preEl) && preEl.GetBoolean();
                    // Releases must match the build's channel: a beta build takes only
                    // prereleases, a stable build only full releases.
                    if (pre == App.IsBeta)
                    {
                        if (expectedVersion is not null)
                        {
                            string candidate = release.TryGetProperty("tag_name", out var tagEl) ? tagEl.GetString() ?? "" : "";
                            // With a target version, only a tag comparing equal is accepted. A
                            // target of 1.8 skips tag 1.9 even though it is newer.
                            if (CompareVersion(candidate, expectedVersion) != 0) continue;
                            releaseToDownload = release.Clone();
                            found = true;
                            foundExactVersion = true;
                            break;
                        }
                        releaseToDownload = release.Clone();
                        found = true;
                        break;
                    }
                }

                // A requested version that is missing aborts the download; it never falls back to
                // the latest release.
                if (expectedVersion is not null && !foundExactVersion)
                {
                    string msg = Lang(
                        "GitHub 上暂时没有找到 " + expectedVersion + " 对应的发行包，无法直接下载该版本。\n\n请改用“GitHub（浏览器打开）”前往项目 Releases 页面确认，或稍后再试。",
                        "No release asset matching " + expectedVersion + " was found on GitHub, so this version cannot be downloaded directly.\n\nUse \"GitHub (open in browser)\" to check the project's Releases page, or try again later.");
                    await ShowChoiceAsync(Lang("暂时无法直接下载", "Direct download unavailable"), msg, new(){("ok",Lang("知道了","Got it"),"")});
                    return;
                }

                // Reached only without a target version when the list holds no release of this
                // channel. The latest endpoint then decides, whatever its channel.
                if (!found)
                {
                    using var latestClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                    latestClient.DefaultRequestHeaders.UserAgent.ParseAdd("DLSSFrameGenEnabler-WebUI/1.76");
                    string latestResponse = await latestClient.GetStringAsync(apiBase + "/latest");
                    using var latestDoc = JsonDocument.Parse(latestResponse);
                    releaseToDownload = latestDoc.RootElement.Clone();
                }

                if (!releaseToDownload.TryGetProperty("assets", out var assets) ||
                    assets.ValueKind != JsonValueKind.Array || assets.GetArrayLength() == 0)
                {
                    await ShowChoiceAsync(
                        Lang("下载失败", "Download failed"),
                        Lang("最新版本中没有找到可下载的文件。\n\n提示：中国大陆用户建议使用加速器后再使用直接下载功能。",
                             "No downloadable files were found in the latest release.\n\nTip: Users in mainland China may need a VPN/accelerator for direct GitHub downloads."),
                        new(){("ok",Lang("知道了","Got it"),"")});
                    return;
                }

                JsonElement firstAsset = assets[0];
                bool foundIncremental = false;
                long incrementalSize = long.MaxValue;
                JsonElement incrementalAsset = default;
                // The first zip whose name marks it incremental wins at once. Otherwise the
                // smallest zip with a known size is taken, or the first zip when none has a size;
                // with no zip at all the first asset stays. E.g. full.zip at 50 MB plus
                // app-update.zip at 5 MB picks app-update.zip by name; full.zip at 50 MB plus
                // lite.zip at 20 MB picks lite.zip.
                foreach (var a in assets.EnumerateArray())
                {
                    if (!a.TryGetProperty("name", out var nameEl)) continue;
                    string name = nameEl.GetString() ?? "";
                    if (!name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) continue;
                    long s = a.TryGetProperty("size", out var sz) ? sz.GetInt64() : 0;
                    if (IsIncrementalAssetName(name))
                    {
                        incrementalAsset = a;
                        foundIncremental = true;
                        break;
                    }
                    // Here foundIncremental only means a fallback zip is held. A zero size never
                    // replaces an earlier pick.
                    if (!foundIncremental || (s > 0 && s < incrementalSize))
                    {
                        incrementalAsset = a;
                        incrementalSize = s > 0 ? s : long.MaxValue;
                        foundIncremental = true;
                    }
                }
                if (foundIncremental) firstAsset = incrementalAsset;
                string downloadUrl = firstAsset.TryGetProperty("browser_download_url", out var urlEl) ? urlEl.GetString() ?? "" : "";
                string fileName = firstAsset.TryGetProperty("name", out var assetNameEl) ? assetNameEl.GetString() ?? "update.zip" : "update.zip";
                long fileSize = firstAsset.TryGetProperty("size", out var sizeEl) ? sizeEl.GetInt64() : 0;

                if (downloadUrl.Length == 0)
                {
                    await ShowChoiceAsync(Lang("下载失败", "Download failed"), Lang("GitHub 没有返回可用的下载地址。", "GitHub did not return a usable download URL."), new(){("ok",Lang("知道了","Got it"),"")});
                    return;
                }

                string releaseVersion = releaseToDownload.TryGetProperty("tag_name", out var releaseTagEl) ? releaseTagEl.GetString() ?? "" : "";
                // Without a tag, the requested version, or an empty string, labels the job.
                if (releaseVersion.Length == 0) releaseVersion = expectedVersion ?? "";
                string notes = releaseToDownload.TryGetProperty("body", out var notesEl) ? CleanReleaseNotes(notesEl.GetString() ?? "") : "";
                // Size in MiB with one decimal, e.g. 5,242,880 bytes shows 5.0 MB.
                string sizeText = fileSize > 0
                    ? Lang("文件大小：" + (fileSize / 1024d / 1024d).ToString("0.0") + " MB", "File size: " + (fileSize / 1024d / 1024d).ToString("0.0") + " MB")
                    : "";
                string body = Lang(
                    "版本：" + releaseVersion + (sizeText.Length > 0 ? "\n" + sizeText : "") + "\n\n下载完成后会询问是否立即安装。\n\n更新说明：\n" + (notes.Length > 0 ? notes : "GitHub 暂未提供此版本的更新说明。"),
                    "Version: " + releaseVersion + (sizeText.Length > 0 ? "\n" + sizeText : "") + "\n\nYou will be asked whether to install immediately after the download.\n\nUpdate notes:\n" + (notes.Length > 0 ? notes : "GitHub did not provide release notes for this version."));
                string answer = await ShowDialogAsync(
                    Lang("发现新版本：" + releaseVersion, "New version available: " + releaseVersion),
                    body,
                    new()
                    {
                        new DialogOption{Value="download",Label=Lang("下载并安装","Download & install"),Desc=Lang("下载到更新缓存，完成后询问是否安装","Download to the update cache and ask whether to install")},
                        new DialogOption{Value="cancel",Label=Lang("取消","Cancel"),Desc=Lang("返回，不下载","Go back without downloading")},
                    });
                if (answer != "download") return;

                // Checked again because another download can start while the dialog is open.
                if (_downloadJob != null && !_downloadJob.Completed)
                {
                    PostJson(new { type = "navigate", page = "download" });
                    PostStatus(Lang("已有下载任务正在进行，请先回到下载页面处理。", "A download is already in progress. Please handle it on the Downloads page."));
                    return;
                }

                string updateRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DLSSFrameGenEnabler", "Updates");
                // The version becomes a folder under the local update cache, and an empty one
                // becomes latest.
                string versionFolder = SafePathSegment(releaseVersion.Length > 0 ? releaseVersion : "latest");
                string downloadDir = Path.Combine(updateRoot, versionFolder);
                Directory.CreateDirectory(downloadDir);
                // GetFileName drops any directory part of the asset name, so the file stays in
                // downloadDir.
                string safeName = Path.GetFileName(fileName);
                if (string.IsNullOrWhiteSpace(safeName)) safeName = "update.zip";
                string targetPath = Path.Combine(downloadDir, safeName);
                string partialPath = targetPath + ".part";
                try
                {
                    // A leftover .part from an earlier attempt is removed. Otherwise
                    // DownloadLoopAsync would resume from its bytes.
                    if (File.Exists(partialPath)) File.Delete(partialPath);
                }
                catch (Exception ex)
                {
                    WriteLog("Download cleanup FAILED: " + ex.Message);
                    await ShowChoiceAsync(Lang("下载失败", "Download failed"), Lang("无法清理旧的临时下载文件，请关闭占用该文件的程序后重试。", "Could not remove the old temporary download file. Close the program using it and try again."), new(){("ok",Lang("知道了","Got it"),"")});
                    return;
                }

                var job = new DownloadJob
                {
                    FileName = fileName,
                    DownloadUrl = downloadUrl,
                    TargetPath = targetPath,
                    PartialPath = partialPath,
                    ReleaseVersion = releaseVersion,
                    TotalBytes = fileSize,
                    DownloadedBytes = 0,
                    StartedAt = DateTime.UtcNow
                };
                // Stored before the task starts, so pause and cancel handlers can find the job.
                _downloadJob = job;
                PostDownloadState(job, "downloading", true);
                // Not awaited; the method returns while the download runs, and RunDownloadAsync
                // reports its own errors.
                job.Task = RunDownloadAsync(job);
            }
            catch (Exception ex)
            {
                WriteLog("DownloadFromGitHub FAILED: " + ex.Message);
                await ShowChoiceAsync(Lang("下载失败", "Download failed"), Lang("下载失败，可能是网络问题或 GitHub 访问限制导致。\n\n提示：中国大陆用户建议使用加速器后再使用直接下载功能。", "Download failed. This may be due to network issues or GitHub access limits.\n\nTip: Users in mainland China may need a VPN/accelerator for direct GitHub downloads."), new(){("ok",Lang("知道了","Got it"),"")});
            }
        }

        private async Task RunDownloadAsync(DownloadJob job)
        {
            try
            {
                // The flags are checked again because the loop can also return normally, e.g. when
                // the .part was already complete.
                await DownloadLoopAsync(job);
                if (job.Cancelled)
                {
                    FinalizeCancelledDownload(job);
                    return;
                }
                if (job.Paused)
                {
                    PostDownloadState(job, "paused");
                    return;
                }
                // A short transfer, such as 9 MB of a known 10 MB, is a failure, and the catch
                // below deletes the partial file.
                if (job.TotalBytes > 0 && job.DownloadedBytes < job.TotalBytes)
                    throw new IOException("Download ended before all bytes were received.");

                // An older file of the same name is replaced. The rename from .part is what marks
                // the file as downloaded.
                if (File.Exists(job.TargetPath)) File.Delete(job.TargetPath);
                File.Move(job.PartialPath, job.TargetPath);
                job.Completed = true;
                // When the size was never known, the received count becomes the total so the page
                // shows 100%.
                if (job.TotalBytes <= 0) job.TotalBytes = job.DownloadedBytes;
                job.DownloadedBytes = job.TotalBytes;
                PostDownloadState(job, "completed");
                PostStatus(Lang("下载完成：" + job.FileName, "Download complete: " + job.FileName));
                await PromptInstallDownloadedAsync(job);
            }
            catch (OperationCanceledException) when (job.Cancelled)
            {
                FinalizeCancelledDownload(job);
            }
            catch (OperationCanceledException) when (job.Paused)
            {
                PostDownloadState(job, "paused");
            }
            catch (Exception ex)
            {
                // A cancelled job is finalized the same way whatever exception its stop produced.
                if (job.Cancelled)
                {
                    FinalizeCancelledDownload(job);
                    return;
                }
                // Any other failure deletes the partial and frees the slot, so the next download
                // starts from zero.
                CleanupPartial(job);
                if (ReferenceEquals(_downloadJob, job)) _downloadJob = null;
                WriteLog("Download job FAILED: " + ex.Message);
                PostDownloadState(job, "failed", error: Lang("下载失败，可能是网络问题或 GitHub 访问限制导致。", "Download failed. This may be due to network issues or GitHub access limits."));
                PostStatus(Lang("下载失败：" + job.FileName, "Download failed: " + job.FileName));
            }
        }

        private async Task InstallDownloadedUpdateAsync(string id)
        {
            var job = _downloadJob;
            // The id must match the current job, so a stale page entry installs nothing.
            if (job == null || job.Id != id || !job.Completed) { PostStatus(Lang("没有可安装的更新包，请重新下载。", "No downloaded update package is available. Please download again.")); return; }
            await PromptInstallDownloadedAsync(job);
        }

        private async Task PromptInstallDownloadedAsync(DownloadJob job)
        {
            // Only release jobs can be installed. The file is checked again because it may be gone
            // since the download.
            if (job.Kind != "release" || !job.Completed || !File.Exists(job.TargetPath)) { PostStatus(Lang("安装包不存在，请重新下载。", "The update package is missing. Please download again.")); return; }
            if (!UpdateInstallService.IsSupportedPackage(job.TargetPath, out string packageError)) { PostStatus(Lang("下载完成，但压缩包无法自动安装：" + packageError, "Download complete, but the package cannot be installed automatically: " + packageError)); return; }
            string version = string.IsNullOrWhiteSpace(job.ReleaseVersion) ? Lang("新版本", "New version") : job.ReleaseVersion;
            string answer = await ShowDialogAsync(
                Lang("安装更新", "Install update"),
                Lang("增量包下载完成。\n\n版本：" + version + "\n安装位置：" + _installRoot + "\n\n点击“立即安装”后软件会退出，独立安装界面会把增量包解压并覆盖到软件目录。",
                     "The incremental package has been downloaded.\n\nVersion: " + version + "\nInstall location: " + _installRoot + "\n\nAfter you click \"Install now\", the app will exit and the installer will extract the package over the app directory."),
                new(){
                    new DialogOption{Value="install",Label=Lang("立即安装","Install now"),Desc=Lang("退出软件并覆盖更新","Exit the app and apply the update")},
                    new DialogOption{Value="later",Label=Lang("稍后","Later"),Desc=Lang("保留安装包，稍后可在下载页安装","Keep the package and install later from Downloads")}
                });
            if (answer != "install") return;
            try
            {
                PostStatus(Lang("正在启动安装程序…", "Starting the installer…"));
                string appExe = Environment.ProcessPath ?? Application.ExecutablePath;
                // Runs on the thread pool so the UI thread stays free. The form closes only if
                // launching threw nothing.
                _ = await Task.Run(() => UpdateInstallService.LaunchInstaller(job.TargetPath, _installRoot, appExe, job.ReleaseVersion));
                Close();
            }
            catch (Exception ex)
            {
                WriteLog("Launch update installer FAILED: " + ex);
                await ShowChoiceAsync(Lang("无法启动安装程序", "Could not start the installer"), Lang("安装程序启动失败：\n" + ex.Message + "\n\n请关闭占用安装包的程序后重试，或使用 GitHub 页面手动下载。", "Failed to start the installer:\n" + ex.Message + "\n\nClose any program using the package and try again, or download manually from GitHub."), new(){("ok",Lang("知道了","Got it"),"")});
            }
        }

        private async Task DownloadLoopAsync(DownloadJob job)
        {
            // A pause or cancel set before the loop starts is handled like one during the
            // transfer.
            if (job.Paused || job.Cancelled) throw new OperationCanceledException();
            long existing = 0;
            // The .part length is the resume point. If it can't be read, the download restarts at
            // zero.
            try { if (File.Exists(job.PartialPath)) existing = new FileInfo(job.PartialPath).Length; }
            catch { existing = 0; }
            job.DownloadedBytes = existing;

            // A .part that already holds every byte needs no request; RunDownloadAsync then
            // renames it.
            if (job.TotalBytes > 0 && job.DownloadedBytes >= job.TotalBytes && File.Exists(job.PartialPath))
                return;

            using var cts = new CancellationTokenSource();
            try
            {
                // Published so PauseDownload can cancel the read.
                job.ReadCts = cts;
                var token = cts.Token;
                if (job.Paused || job.Cancelled) throw new OperationCanceledException(token);

                using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(120) };
                client.DefaultRequestHeaders.UserAgent.ParseAdd("DLSSFrameGenEnabler-WebUI/1.76");
                using var request = new HttpRequestMessage(HttpMethod.Get, job.DownloadUrl);
                // Example: 3,145,728 bytes on disk sends Range: bytes=3145728-.
                if (job.DownloadedBytes > 0)
                    request.Headers.Range = new RangeHeaderValue(job.DownloadedBytes, null);

                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
                // A 416 on a resume counts as done when the file already has every byte. Otherwise
                // the .part is discarded and this attempt fails.
                if (job.DownloadedBytes > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    if (job.TotalBytes > 0 && job.DownloadedBytes >= job.TotalBytes) return;
                    try { if (File.Exists(job.PartialPath)) File.Delete(job.PartialPath); }
                    catch { }
                    job.DownloadedBytes = 0;
                    throw new IOException("Server rejected the resume range.");
                }
                response.EnsureSuccessStatusCode();

                // Appends only on a 206 reply. A 200 to a ranged request carries the whole file,
                // so the .part is rewritten from zero.
                bool append = job.DownloadedBytes > 0 && response.StatusCode == HttpStatusCode.PartialContent && File.Exists(job.PartialPath);
                if (!append) job.DownloadedBytes = 0;
                // The total comes from Content-Range when given, else from the body length plus
                // the bytes already held; 3 MB held plus a 7 MB body gives 10 MB.
                if (job.TotalBytes <= 0)
                {
                    if (response.Content.Headers.ContentRange?.Length is { } rangeLength && rangeLength > 0)
                        job.TotalBytes = rangeLength;
                    else if (response.Content.Headers.ContentLength is { } length && length > 0)
                        job.TotalBytes = job.DownloadedBytes + length;
                }

                PostDownloadState(job, "downloading");
                using var stream = await response.Content.ReadAsStreamAsync(token);
                // FileShare.None keeps a second writer off the .part, which is why ResumeDownload
                // awaits the previous task first.
                using var fileStream = new FileStream(
                    job.PartialPath,
                    append ? FileMode.Append : FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    81920,
                    useAsync: true);

                var buffer = new byte[81920];
                var lastReport = DateTime.MinValue;
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    int read = await stream.ReadAsync(buffer, 0, buffer.Length, token);
                    if (read <= 0) break;
                    await fileStream.WriteAsync(buffer, 0, read, token);
                    job.DownloadedBytes += read;
                    var now = DateTime.UtcNow;
                    // Progress is posted at most every 250 ms; the post after the loop shows the
                    // final count.
                    if ((now - lastReport).TotalMilliseconds >= 250)
                    {
                        lastReport = now;
                        PostDownloadState(job, "downloading");
                    }
                }
                fileStream.Flush();
                PostDownloadState(job, "downloading");
            }
            finally
            {
                // Cleared only while it is still this loop's token, so a newer loop's token is
                // kept.
                if (ReferenceEquals(job.ReadCts, cts)) job.ReadCts = null;
            }
        }

        private void PauseDownload()
        {
            var job = _downloadJob;
            // Only an active, unfinished job can be paused, and repeated clicks are ignored.
            if (job == null || job.Completed || job.Cancelled || job.Paused) return;
            job.Paused = true;
            // Any exception from Cancel is ignored; the paused flag alone still stops the next
            // run.
            try { job.ReadCts?.Cancel(); } catch { }
            PostDownloadState(job, "paused");
        }

        private async void ResumeDownload()
        {
            var job = _downloadJob;
            if (job == null || job.Completed || job.Cancelled || !job.Paused) return;
            // Waits for the paused run to finish unwinding, so two loops never write the same
            // .part.
            if (job.Task != null && !job.Task.IsCompleted)
            {
                try { await job.Task; }
                catch { }
            }
            // The job may have been cancelled, completed or replaced during the wait.
            if (!ReferenceEquals(_downloadJob, job) || job.Cancelled || job.Completed) return;
            job.Paused = false;
            PostDownloadState(job, "downloading");
            job.Task = RunDownloadAsync(job);
        }

        private void FinalizeCancelledDownload(DownloadJob job)
        {
            CleanupPartial(job);
            if (ReferenceEquals(_downloadJob, job)) _downloadJob = null;
            // Posted after the slot is freed, so the page sees cancelled with no active job left.
            PostDownloadState(job, "cancelled");
        }

        private static void CleanupPartial(DownloadJob job)
        {
            try { if (!string.IsNullOrEmpty(job.PartialPath) && File.Exists(job.PartialPath)) File.Delete(job.PartialPath); }
            catch { }
        }

        private void OpenDownloadFolder(string id)
        {
            // hsf-launchpad jobs live in their own map and open the game's folder instead.
            if (id.StartsWith("hsf-launchpad:", StringComparison.OrdinalIgnoreCase))
            {
                if (!_hsfLaunchPadJobs.TryGetValue(id, out var launchPadJob)) return;
                try
                {
                    string folder = Path.GetDirectoryName(launchPadJob.GameExe) ?? "";
                    if (folder.Length > 0 && Directory.Exists(folder))
                        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
                }
                catch (Exception ex) { PostStatus(Lang("打开下载位置失败：" + ex.Message, "Failed to open download folder: " + ex.Message)); }
                return;
            }
            var job = _downloadJob;
            if (job == null) return;
            try
            {
                if (job.Completed && File.Exists(job.TargetPath))
                {
                    // A finished file is selected in Explorer; otherwise its folder opens if it
                    // exists.
                    Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + job.TargetPath + "\"") { UseShellExecute = true });
                }
                else
                {
                    string folder = Path.GetDirectoryName(job.TargetPath) ?? "";
                    if (folder.Length > 0 && Directory.Exists(folder))
                        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
                }
            }
            catch (Exception ex) { PostStatus(Lang("打开下载位置失败：" + ex.Message, "Failed to open download folder: " + ex.Message)); }
        }

        private void ClearDownloadRecord(string id)
        {
            if (id.StartsWith("hsf-launchpad:", StringComparison.OrdinalIgnoreCase))
            {
                _hsfLaunchPadJobs.Remove(id);
                PostJson(new { type = "downloadClear", id });
                return;
            }
            var job = _downloadJob;
            // An unfinished job can't be cleared, and a finished one frees the slot. Unmatched ids
            // are still cleared on the page.
            if (job != null && job.Id == id && !job.Completed) return;
            if (job != null && job.Id == id) _downloadJob = null;
            PostJson(new { type = "downloadClear", id });
        }

        private void PostDownloadState(
            DownloadJob job,
            string status,
            bool navigate = false,
            string? error = null)
        {
            // Example: 5,242,880 of 20,971,520 bytes gives 25%. An unknown total shows 0, and
            // overshoot is capped at 100.
            double percent = job.TotalBytes > 0 ? Math.Min(100, job.DownloadedBytes * 100.0 / job.TotalBytes) : 0;
            double speed = 0;
            if (status == "downloading" && job.DownloadedBytes > 0)
            {
                // Averaged since StartedAt, which a resume does not reset, so bytes held from
                // before count too. Nothing is shown during the first second.
                double seconds = (DateTime.UtcNow - job.StartedAt).TotalSeconds;
                if (seconds > 1) speed = job.DownloadedBytes / seconds;
            }
            PostJson(new
            {
                type = "downloadState",
                id = job.Id,
                kind = job.Kind,
                status,
                navigate,
                fileName = job.FileName,
                targetPath = job.TargetPath,
                version = job.ReleaseVersion,
                canInstall = job.Kind == "release" && job.Completed && File.Exists(job.TargetPath),
                total = job.TotalBytes,
                downloaded = job.DownloadedBytes,
                percent,
                speed,
                error
            });
        }

        private static string SafePathSegment(string value)
        {
            string trimmed = (value ?? "").Trim();
            // Each character invalid in a file name becomes '_', so v1.8:beta becomes v1.8_beta,
            // and a blank value becomes latest.
            foreach (char c in Path.GetInvalidFileNameChars()) trimmed = trimmed.Replace(c, '_');
            return trimmed.Length == 0 ? "latest" : trimmed;
        }

        private static bool IsIncrementalAssetName(string name)
        {
            // A case-insensitive substring test, so App-Update.zip and hotfix2.zip match, as does
            // any name merely containing update.
            string n = name.ToLowerInvariant();
            return n.Contains("增量") || n.Contains("incremental") || n.Contains("update") ||
                   n.Contains("patch") || n.Contains("hotfix") || n.Contains("diff");
        }
    }
}
