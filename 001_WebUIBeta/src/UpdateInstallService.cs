/*
 * Finds the app's install folder and installs an update zip over it, either in this process or
 * through a copy of the running executable started from a temp folder. DetectInstallRoot and
 * GetInnerDirectory decide where files go. IsSupportedPackage and ExtractPackage both call
 * BuildInstallPlan, so checking a package and extracting it pick entries the same way.
 * ExtractPackage keeps each write under the inner directory, retries files that are locked, and
 * reports byte-based progress through InstallProgress. LaunchInstaller, WaitForMainProcessAsync
 * and ScheduleSelfCleanup start the separate installer, wait for a process to exit and remove the
 * temp copy, while WriteLog appends each step to a local log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WebUI.Beta
{
    internal static class UpdateInstallService
    {
        /// <summary>
        /// Flag placed first in the installer's argument list; LaunchInstaller adds it ahead of the
        /// positional values.
        /// </summary>
        internal const string InstallerArgument = "--update-install";
        /// <summary>
        /// Name of the folder that holds the app files, both on disk and inside update archives.
        /// </summary>
        internal const string InnerFolderName = "DLSS5+MFG Enable";

        /// <summary>
        /// Checks the executable's own folder against three layouts in order and returns the first
        /// match, falling back to that folder itself. Example: for base dir X\WebUI_Beta\DLSS5+MFG
        /// Enable, the folder name matches, and the parent starts with "WebUI", so X\WebUI_Beta is
        /// returned.
        /// </summary>
        internal static string DetectInstallRoot()
        {
            try
            {
                // Trailing separators are trimmed so that DirectoryInfo.Name gives the last folder
                // name and not an empty string.
                string currentDir = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var dirInfo = new DirectoryInfo(currentDir);

                // 1. Is the current directory exactly the standard inner folder?
                if (string.Equals(dirInfo.Name, InnerFolderName, StringComparison.OrdinalIgnoreCase))
                {
                    // If the parent folder is a wrapper, use the wrapper as the install directory.
                    if (dirInfo.Parent != null && IsWrapperDirectory(dirInfo.Parent.FullName))
                    {
                        return dirInfo.Parent.FullName;
                    }
                    return currentDir;
                }

                // 2. Does the current directory contain a child folder named "DLSS5+MFG Enable"?
                if (Directory.Exists(Path.Combine(currentDir, InnerFolderName)))
                {
                    return currentDir;
                }

                // 3. Does the parent directory contain a child folder named "DLSS5+MFG Enable"?
                if (dirInfo.Parent != null && Directory.Exists(Path.Combine(dirInfo.Parent.FullName, InnerFolderName)))
                {
                    return dirInfo.Parent.FullName;
                }

                // 4. Fallback:
                return currentDir;
            }
            catch
            {
                // If resolving the path throws, the raw base directory is used, again without a
                // trailing separator.
                return AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
        }

        /// <summary>
        /// Treats a folder as a wrapper if its name starts with "WebUI" or contains either of two
        /// fixed substrings, or if it holds DFGE.exe or Feedback.exe. Any error counts as not a
        /// wrapper.
        /// </summary>
        private static bool IsWrapperDirectory(string directory)
        {
            try
            {
                string folderName = Path.GetFileName(directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                bool hasWrapperName = folderName.StartsWith("WebUI", StringComparison.OrdinalIgnoreCase)
                                    || folderName.Contains("稳定版", StringComparison.Ordinal)
                                    || folderName.Contains("测试版", StringComparison.Ordinal);

                bool hasRuntimeEntry = File.Exists(Path.Combine(directory, "DFGE.exe"))
                                    || File.Exists(Path.Combine(directory, "Feedback.exe"));

                // Wrapper directories have a wrapper name or contain runtime entry executables.
                return hasWrapperName || hasRuntimeEntry;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the root itself when it already holds app content and has no inner folder (a flat
        /// install). Otherwise it returns root\DLSS5+MFG Enable, even if that folder does not exist
        /// yet.
        /// </summary>
        internal static string GetInnerDirectory(string installRoot)
        {
            if (IsAppContentDirectory(installRoot) && !Directory.Exists(Path.Combine(installRoot, InnerFolderName)))
            {
                return installRoot;
            }
            return Path.Combine(installRoot, InnerFolderName);
        }

        /// <summary>
        /// A folder counts as app content if it has either app executable or a wwwroot subfolder.
        /// </summary>
        internal static bool IsAppContentDirectory(string directory)
        {
            return File.Exists(Path.Combine(directory, "WebUI_Beta.exe"))
                || File.Exists(Path.Combine(directory, "WebUI.exe"))
                || Directory.Exists(Path.Combine(directory, "wwwroot"));
        }

        /// <summary>
        /// Prefers the beta executable over the stable one inside the inner directory. If neither
        /// exists, it returns an empty string or, by default, the path of the running process.
        /// </summary>
        internal static string GetPreferredAppExe(string installRoot, bool includeCurrentProcess = true)
        {
            string inner = GetInnerDirectory(installRoot);
            string beta = Path.Combine(inner, "WebUI_Beta.exe");
            if (File.Exists(beta))
            {
                return beta;
            }
            string stable = Path.Combine(inner, "WebUI.exe");
            if (File.Exists(stable))
            {
                return stable;
            }
            if (!includeCurrentProcess)
            {
                return "";
            }
            return Environment.ProcessPath ?? Application.ExecutablePath;
        }

        /// <summary>
        /// Returns false with a reason instead of throwing. Opening the archive and building the
        /// plan run inside the try, so a corrupt zip ends up as a reason string that includes the
        /// exception message.
        /// </summary>
        internal static bool IsSupportedPackage(string zipPath, out string reason)
        {
            reason = "";
            try
            {
                if (!File.Exists(zipPath))
                {
                    reason = "安装包不存在。";
                    return false;
                }

                using ZipArchive archive = ZipFile.OpenRead(zipPath);
                List<InstallFileEntry> plan = BuildInstallPlan(archive);
                if (plan.Count == 0)
                {
                    reason = "压缩包中没有找到 DLSS5+MFG Enable 文件。";
                    return false;
                }

                // Plan paths already use the platform separator, so they are turned back to '/'
                // before the wwwroot and Patches checks. A package passes if it has either
                // executable, wwwroot/index.html, or any file under Patches/.
                bool hasCoreFile = plan.Any(e => string.Equals(e.RelativePath, "WebUI_Beta.exe", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(e.RelativePath, "WebUI.exe", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(e.RelativePath.Replace('\\', '/'), "wwwroot/index.html", StringComparison.OrdinalIgnoreCase)
                    || e.RelativePath.Replace('\\', '/').StartsWith("Patches/", StringComparison.OrdinalIgnoreCase));
                if (!hasCoreFile)
                {
                    reason = "压缩包里没有可覆盖的程序文件。";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                reason = "无法读取安装包：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Works in one of two modes. If any file entry's path contains "DLSS5+MFG Enable/", only
        /// those entries are taken, with their paths cut to what follows the marker. Otherwise only
        /// allow-listed flat app files are taken. Example: "pkg/DLSS5+MFG
        /// Enable/wwwroot/index.html" becomes wwwroot\index.html on Windows, and a sibling
        /// "pkg/readme.txt" is left out.
        /// </summary>
        internal static List<InstallFileEntry> BuildInstallPlan(ZipArchive archive)
        {
            var plan = new List<InstallFileEntry>();
            // This is decided once for the whole archive, so a single nested entry switches every
            // other entry to nested mode.
            bool hasInner = archive.Entries.Any(e => !IsDirectoryEntry(e) && FindInnerRelativePath(e.FullName) != null);
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                if (IsDirectoryEntry(entry))
                {
                    continue;
                }
                string? relative;
                if (hasInner)
                {
                    relative = FindInnerRelativePath(entry.FullName);
                    if (relative == null)
                    {
                        continue;
                    }
                }
                else
                {
                    relative = entry.FullName;
                    if (!IsAllowedFlatAppFile(relative))
                    {
                        continue;
                    }
                }
                // Entries whose paths fail sanitizing are dropped without any error.
                string? safe = SanitizeRelativePath(relative);
                if (safe != null)
                {
                    // Length is clamped at zero so the byte totals used for progress can never go
                    // negative.
                    plan.Add(new InstallFileEntry(entry, safe, Math.Max(0L, entry.Length)));
                }
            }
            return plan;
        }

        /// <summary>
        /// Entries that end in a slash have an empty Name; both separator styles are checked
        /// because archives may use either one.
        /// </summary>
        private static bool IsDirectoryEntry(ZipArchiveEntry entry)
        {
            return string.IsNullOrEmpty(entry.Name)
                || entry.FullName.EndsWith("/", StringComparison.Ordinal)
                || entry.FullName.EndsWith("\\", StringComparison.Ordinal);
        }

        /// <summary>
        /// 从压缩包条目全路径中找出到"DLSS5+MFG Enable/"之后的相对路径。
        /// </summary>
        private static string? FindInnerRelativePath(string fullName)
        {
            // Matching uses the first occurrence of the marker, ignoring case. An entry that is
            // only the folder itself leaves an empty remainder, which becomes null.
            string normalized = fullName.Replace('\\', '/').TrimStart('/');
            string marker = InnerFolderName + "/";
            int index = normalized.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                return null;
            }
            string relative = normalized.Substring(index + marker.Length);
            return relative.Length == 0 ? null : relative;
        }

        /// <summary>
        /// Used only in flat mode. Everything under wwwroot, Patches or backup is allowed, and
        /// elsewhere only the named executables, pdb files and app.ico match, by file name at any
        /// depth.
        /// </summary>
        private static bool IsAllowedFlatAppFile(string relative)
        {
            string normalized = relative.Replace('\\', '/').TrimStart('/');
            if (normalized.StartsWith("wwwroot/", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("Patches/", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("backup/", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            string fileName = Path.GetFileName(normalized);
            return string.Equals(fileName, "WebUI_Beta.exe", StringComparison.OrdinalIgnoreCase)
                || string.Equals(fileName, "WebUI.exe", StringComparison.OrdinalIgnoreCase)
                || string.Equals(fileName, "WebUI_Beta.pdb", StringComparison.OrdinalIgnoreCase)
                || string.Equals(fileName, "WebUI.pdb", StringComparison.OrdinalIgnoreCase)
                || string.Equals(fileName, "app.ico", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rejects empty paths and any path with a colon, such as drive-qualified names. Empty
        /// segments are collapsed, so "a//b" becomes a\b, and any "." or ".." segment rejects the
        /// whole path.
        /// </summary>
        private static string? SanitizeRelativePath(string relative)
        {
            string normalized = relative.Replace('\\', '/').TrimStart('/');
            if (normalized.Length == 0 || normalized.Contains(':'))
            {
                return null;
            }
            string[] parts = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts.Any(p => p == "." || p == ".."))
            {
                return null;
            }
            return string.Join(Path.DirectorySeparatorChar, parts);
        }

        /// <summary>
        /// Writes each plan entry into the inner directory, overwriting existing files. If
        /// cancellation stops the run partway, files already written stay replaced and the current
        /// file is left as far as it got.
        /// </summary>
        internal static void ExtractPackage(string zipPath, string installRoot, IProgress<InstallProgress>? progress, CancellationToken cancellationToken)
        {
            string innerDir = GetInnerDirectory(installRoot);
            using ZipArchive archive = ZipFile.OpenRead(zipPath);
            List<InstallFileEntry> plan = BuildInstallPlan(archive);
            if (plan.Count == 0)
            {
                throw new InvalidOperationException("压缩包中没有可安装的文件。");
            }
            // The byte total comes from the entries' declared uncompressed lengths; it drives
            // InstallProgress.Percent.
            long totalBytes = plan.Sum(e => e.Length);
            long processed = 0;
            int filesDone = 0;
            // Created before the loop so a flat install into a new folder has somewhere to write.
            Directory.CreateDirectory(innerDir);
            foreach (InstallFileEntry item in plan)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string destination = Path.GetFullPath(Path.Combine(innerDir, item.RelativePath));
                // This second check resolves the combined path and makes sure it still lies under
                // innerDir, even after sanitizing.
                if (!IsPathInside(destination, innerDir))
                {
                    throw new InvalidOperationException("安装包包含非法路径：" + item.RelativePath);
                }
                string? parent = Path.GetDirectoryName(destination);
                if (parent != null)
                {
                    Directory.CreateDirectory(parent);
                }
                if (File.Exists(destination))
                {
                    try
                    {
                        // Clearing attributes such as read-only lets FileMode.Create overwrite the
                        // file; a failure here is ignored and left to the retry loop.
                        File.SetAttributes(destination, FileAttributes.Normal);
                    }
                    catch
                    {
                    }
                }
                using FileStream output = OpenDestinationWithRetry(destination);
                using Stream input = item.Entry.Open();
                // A 1 MiB copy buffer; progress is reported once per chunk read.
                var buffer = new byte[1048576];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    output.Write(buffer, 0, read);
                    processed += read;
                    progress?.Report(new InstallProgress { TotalBytes = totalBytes, ProcessedBytes = processed, FilesDone = filesDone, FilesTotal = plan.Count, CurrentFile = item.RelativePath });
                }
                filesDone++;
                // Sent again after each file so FilesDone moves forward even for empty entries,
                // which never enter the copy loop.
                progress?.Report(new InstallProgress { TotalBytes = totalBytes, ProcessedBytes = processed, FilesDone = filesDone, FilesTotal = plan.Count, CurrentFile = item.RelativePath });
            }
        }

        /// <summary>
        /// Tries up to 8 times, sleeping 400 ms after each IO or access failure, so about 3.2 s at
        /// most. It then throws an IOException that wraps the last error. Other exception types are
        /// not caught.
        /// </summary>
        private static FileStream OpenDestinationWithRetry(string destination)
        {
            Exception? lastError = null;
            for (int attempt = 0; attempt < 8; attempt++)
            {
                try
                {
                    // FileMode.Create truncates an existing file; FileShare.None takes the file
                    // exclusively while it is written.
                    return new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.SequentialScan);
                }
                catch (IOException ex)
                {
                    lastError = ex;
                    Thread.Sleep(400);
                }
                catch (UnauthorizedAccessException ex)
                {
                    lastError = ex;
                    Thread.Sleep(400);
                }
            }
            throw new IOException("无法覆盖文件：" + destination, lastError);
        }

        /// <summary>
        /// The root gets one trailing separator added before the prefix test, so C:\app2\x does not
        /// count as inside C:\app. The comparison ignores case.
        /// </summary>
        private static bool IsPathInside(string path, string root)
        {
            string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true once the process is gone and false only when the timeout runs out. A
        /// non-positive id, an id with no running process (ArgumentException) or any other error
        /// also gives true.
        /// </summary>
        internal static async Task<bool> WaitForMainProcessAsync(int processId, int timeoutMilliseconds)
        {
            if (processId <= 0)
            {
                return true;
            }
            try
            {
                using Process process = Process.GetProcessById(processId);
                if (process.HasExited)
                {
                    return true;
                }
                using var timeout = new CancellationTokenSource(timeoutMilliseconds);
                await process.WaitForExitAsync(timeout.Token);
                return true;
            }
            catch (ArgumentException)
            {
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Copies the running executable into a unique temp folder, named with a timestamp plus 6
        /// hex characters of a GUID, and starts it there. The arguments are positional: flag, zip
        /// path, install root, this process's id, app executable path, version.
        /// </summary>
        internal static Process LaunchInstaller(string zipPath, string installRoot, string appExePath, string version)
        {
            string sourceExe = Environment.ProcessPath ?? Application.ExecutablePath;
            string tempDirectory = Path.Combine(Path.GetTempPath(), "DFGE-Update-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(tempDirectory);
            string installerExe = Path.Combine(tempDirectory, "DFGE-Update.exe");
            // Copying overwrites, so any earlier file with the same name in the folder is
            // replaced.
            File.Copy(sourceExe, installerExe, true);
            // The copy loads its assemblies and configuration from its own folder.
            foreach (string dll in Directory.GetFiles(Path.GetDirectoryName(sourceExe) ?? "", "*.dll"))
            {
                File.Copy(dll, Path.Combine(tempDirectory, Path.GetFileName(dll)), true);
            }
            if (File.Exists(sourceExe + ".config"))
            {
                File.Copy(sourceExe + ".config", installerExe + ".config", true);
            }
            var startInfo = new ProcessStartInfo
            {
                FileName = installerExe,
                WorkingDirectory = tempDirectory,
                UseShellExecute = true
            };
            startInfo.ArgumentList.Add(InstallerArgument);
            startInfo.ArgumentList.Add(zipPath);
            startInfo.ArgumentList.Add(installRoot);
            startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
            startInfo.ArgumentList.Add(appExePath);
            startInfo.ArgumentList.Add(version);
            Process? process = Process.Start(startInfo);
            if (process == null)
            {
                throw new InvalidOperationException("安装器进程没有成功启动。");
            }
            WriteLog("已启动安装器：" + installerExe + "，安装根：" + installRoot + "，安装包：" + zipPath);
            return process;
        }

        /// <summary>
        /// Writes and starts a hidden cmd script that pauses about 3 seconds, deletes the given
        /// executable, then removes the whole temp folder. Any failure is swallowed.
        /// </summary>
        internal static void ScheduleSelfCleanup(string tempDirectory, string exePath)
        {
            try
            {
                string cleanupScript = Path.Combine(tempDirectory, "cleanup.cmd");
                string script = "@echo off\r\nchcp 65001 >nul\r\n" +
                    "timeout /t 3 /nobreak >nul\r\n" +
                    "del /f /q \"" + exePath + "\" >nul 2>nul\r\n" +
                    "rd /s /q \"" + tempDirectory + "\" >nul 2>nul\r\n";
                File.WriteAllText(cleanupScript, script, Encoding.Default);
                var psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c \"" + cleanupScript + "\"",
                    WorkingDirectory = Path.GetPathRoot(tempDirectory) ?? "C:\\",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                Process.Start(psi);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Appends a line stamped with the time, to the millisecond, to update-install.log under
        /// the local application data folder. Every error is swallowed, so logging never throws to
        /// the caller.
        /// </summary>
        internal static void WriteLog(string message)
        {
            try
            {
                string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DLSSFrameGenEnabler");
                Directory.CreateDirectory(logDir);
                File.AppendAllText(Path.Combine(logDir, "update-install.log"), "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "] " + message + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Links a zip entry to its sanitized target path and its clamped length. Entry can only be
        /// opened while the archive that produced it is still open.
        /// </summary>
        internal sealed class InstallFileEntry
        {
            internal InstallFileEntry(ZipArchiveEntry entry, string relativePath, long length)
            {
                Entry = entry;
                RelativePath = relativePath;
                Length = length;
            }

            internal ZipArchiveEntry Entry { get; }

            internal string RelativePath { get; }

            internal long Length { get; }
        }
    }

    /// <summary>
    /// Snapshot of extraction progress; a new one is made for each report.
    /// </summary>
    internal sealed class InstallProgress
    {
        internal long TotalBytes { get; set; }
        internal long ProcessedBytes { get; set; }
        internal int FilesDone { get; set; }
        internal int FilesTotal { get; set; }
        internal string CurrentFile { get; set; } = "";
        /// <summary>
        /// Based on bytes when a byte total exists, clamped to 0–100 (1.5 MB of 2 MB gives 75).
        /// With no bytes it falls back to file counts: 1 of 3 gives 33. With neither it is 0.
        /// </summary>
        internal int Percent
        {
            get
            {
                if (TotalBytes <= 0)
                {
                    return FilesTotal <= 0 ? 0 : (int)Math.Round(FilesDone * 100.0 / FilesTotal);
                }
                double value = ProcessedBytes * 100.0 / TotalBytes;
                return (int)Math.Max(0, Math.Min(100, Math.Round(value)));
            }
        }
    }
}
